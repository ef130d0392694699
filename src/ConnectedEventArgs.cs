/*
 * Handler signature and argument type whose terminal ID is fixed at construction and exposed
 * read-only.
 */
namespace Mivanix
{
    public delegate void ConnectedEventHandler(object sender, ConnectedEventArgs e);

    public class ConnectedEventArgs
    {
        private int terminalID;
        public int TerminalID
        {
            get { return terminalID; }
        }
        public ConnectedEventArgs(int terminalID)
        {
            this.terminalID = terminalID;
        }
    }
}
