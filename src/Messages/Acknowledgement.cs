namespace WelroLia.NamedPipe.Messages
{
    /// <summary>
    /// Sent back for every payload received. ReferenceId is the Id of that payload.
    /// </summary>
    public class Acknowledgement
    {
        public string ReferenceId { get; set; }
    }
}
