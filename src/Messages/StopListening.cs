namespace WelroLia.NamedPipe.Messages
{
    /// <summary>
    /// Ends the Listen loop of the end that receives it.
    /// </summary>
    public class StopListening
    {
    }
}
