namespace WelroLia.NamedPipe.Messages
{
    /// <summary>
    /// ReferenceId is the Id of the tracker that waits for the reply. The reply carries it back.
    /// </summary>
    public class Request
    {
        public string Route { get; set; }

        public string ReferenceId { get; set; }

        public object Body { get; set; }
    }
}
