namespace Mivanix
{
    public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);

    /// <summary>
    /// Carries the progress of a file transfer in percent.
    /// </summary>
    public class ProgressEventArgs
    {
        private short progress;
        public short Progress
        {
            get { return progress; }
        }
        public ProgressEventArgs(short progress)
        {
            this.progress = progress;
        }
    }
}
