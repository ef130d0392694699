/*
 * Turns a StatusErrorCodes value and up to two string parameters into a numeric status code and a
 * readable message. The constructor runs SetStatusInfo once, which scans a lookup table in order
 * for the first entry with a matching code and fills the template's {0} and {1} placeholders with
 * the parameters. The results are exposed only through read-only properties, so an instance does
 * not change after construction. The table is an instance field, so each instance builds its own
 * copy of it.
 */
using static Mivanix.OseComm;

namespace Mivanix

{
    /// <summary>
    /// Handlers receive a fully built StatusInformationEventArgs whose status, message and
    /// parameters were all fixed in its constructor.
    /// </summary>
    public delegate void StatusInformationEventHandler(object sender, StatusInformationEventArgs e);

    public class StatusInformationEventArgs
    {
        /// <summary>
        /// One table row: the status enum value to match, the number reported through Status, and a
        /// message template that string.Format fills with {0} and {1}.
        /// </summary>
        private struct stat_info
        {
            public StatusErrorCodes _errorCode;
            public int _statusCode;
            public string _infoMsg;

            public stat_info(StatusErrorCodes errorCode, int statusCode, string _infoMsg)
            {
                _errorCode = errorCode;
                _statusCode = statusCode;
                this._infoMsg = _infoMsg;
            }
        }

        /// <summary>
        /// -1 is also the value left when no table row matches the code.
        /// </summary>
        private short _status = -1;
        private string _information;
        /// <summary>
        /// Holds 0, 1 or 2: the number of parameters passed to string.Format, which is not
        /// necessarily the number of placeholders in the template.
        /// </summary>
        private int _parameters;
        /// <summary>
        /// The constructor overwrites these with whatever strings it is given, even when no table
        /// row matches.
        /// </summary>
        private string _parameter1 = "";
        private string _parameter2 = "";

        /// <summary>
        /// Error codes use status numbers 10 to 240 and progress messages use 1000 and above.
        /// COMM_OK appears twice, but the scan stops at the first match, so it reports status 1.
        /// The final row with status -1 is a sentinel that ends the scan and must stay last.
        /// Without it, an unknown code would make the loop index past the end of the array.
        /// </summary>
        private stat_info[] _informationStatus = new stat_info[] {
                                    new stat_info(StatusErrorCodes.COMM_OK,                 1,      ""),
                                    new stat_info(StatusErrorCodes.ERR_NO_RESPONSE,         10,     "No response from terminal."),
                                    new stat_info(StatusErrorCodes.ERR_CRC,                 20,     "CRC error in received frame."),
                                    new stat_info(StatusErrorCodes.ERR_CMD_MISMATCH,        30,     "Wrong command response."),
                                    new stat_info(StatusErrorCodes.ERR_FRAME_LENGTH,        40,     "Frame length mismatch."),
                                    new stat_info(StatusErrorCodes.ERR_SESSION_ID,          50,     "Session/Terminal ID mismatch."),
                                    new stat_info(StatusErrorCodes.ERR_SENDING_FRAME,       60,     "Cannot transmit frame data."),
                                    new stat_info(StatusErrorCodes.ERR_OPEN_FILE,           70,     "Terminal cannot open/create file {0}."),
                                    new stat_info(StatusErrorCodes.ERR_READ_FROM_FILE,      80,     "Error reading from file {0}."),
                                    new stat_info(StatusErrorCodes.ERR_WRITE_TO_FILE,       90,     "Error writing to file {0}."),
                                    new stat_info(StatusErrorCodes.ERR_WRONG_BLOCK,         100,    "Error wrong block."),
                                    new stat_info(StatusErrorCodes.ERR_FILE_SIZE,           110,    "File size mismatch."),
                                    new stat_info(StatusErrorCodes.ERR_FILE_UNAVAILABLE,    120,    "Requested terminal file {0} is not available."),
                                    new stat_info(StatusErrorCodes.ERR_RETRIES,             130,    "Not succeeded after retries."),
                                    new stat_info(StatusErrorCodes.ERR_MAX_FRAME,           140,    "Received frame exceeds max frame size."),
                                    new stat_info(StatusErrorCodes.ERR_PC_PATH_NOT_EXIST,   150,    "The PC folder {0} does not exist."),
                                    new stat_info(StatusErrorCodes.ERR_OPEN_PC_FILE,        160,    "Cannot open/create PC file {0}."),
                                    new stat_info(StatusErrorCodes.ERR_PC_FILE_UNAVAILABLE, 170,    "PC file {0} is not available."),
                                    new stat_info(StatusErrorCodes.ERR_USER_ABORT,          180,    "User aborted the protocol."),
                                    new stat_info(StatusErrorCodes.ERR_CANNOT_OPEN_PORT,    190,    "Cannot open port {0}."),
                                    new stat_info(StatusErrorCodes.ERR_NO_MORE_EXT_AVAIL,   200,    "No more file extension available."),
                                    new stat_info(StatusErrorCodes.ERR_NO_MORE_FNAME_AVAIL, 210,    "No more free filenames available."),
                                    new stat_info(StatusErrorCodes.ERR_FILE_SIZE_MISMATCH,  220,    "Terminal file and PC file have different file size."),
                                    new stat_info(StatusErrorCodes.ERR_NOT_SUPPORTED,       230,    "Function not supported until OseComm protocol version {0}."),
                                    new stat_info(StatusErrorCodes.ERR_COMPORT_ERROR,       240,    "Used comport no longer available"),
                                    new stat_info(StatusErrorCodes.STAT_ABORT_X_SUCCES,     1000,   "Aborted after {0} times successful communication."),
                                    new stat_info(StatusErrorCodes.STAT_ABORT_X_NO_ANSWER,  1010,   "Aborted after {0} times no answer from terminal."),
                                    new stat_info(StatusErrorCodes.STAT_GET_TIME_DATE,      1020,   "Receive time and date from terminal."),
                                    new stat_info(StatusErrorCodes.STAT_GET_TIME_DATE_OK,   1030,   "{0}"),
                                    new stat_info(StatusErrorCodes.STAT_SET_TIME_DATE,      1040,   "Set new time and date."),
                                    new stat_info(StatusErrorCodes.STAT_SET_TIME_DATE_OK,   1050,   "Set new time and date successfull."),
                                    new stat_info(StatusErrorCodes.STAT_SET_LOCAL_TD,       1060,   "Set local pc time in terminal."),
                                    new stat_info(StatusErrorCodes.STAT_SET_LOCAL_TD_OK,    1070,   "Set local pc time in terminal successful."),
                                    new stat_info(StatusErrorCodes.STAT_RECEIVE_FILE,       1080,   "Receive file {0} from terminal."),
                                    new stat_info(StatusErrorCodes.STAT_RECEIVE_FILE_OK,    1090,   "Received file {0} stored as {1}."),
                                    new stat_info(StatusErrorCodes.STAT_CONT_ON_NOT_AVAIL,  1100,   "Continue session when file not available."),
                                    new stat_info(StatusErrorCodes.STAT_TRANSMIT_FILE,      1110,   "Transmit file {0} to terminal."),
                                    new stat_info(StatusErrorCodes.STAT_TRANSMIT_FILE_OK,   1120,   "File {0} stored in terminal as {1}."),
                                    new stat_info(StatusErrorCodes.STAT_GET_OS_VERSION,     1130,   "Get terminal OS version."),
                                    new stat_info(StatusErrorCodes.STAT_GET_OS_VERSION_OK,  1140,   "OS version: {0}."),
                                    new stat_info(StatusErrorCodes.STAT_GET_APP_VERSION,    1150,   "Get terminal application version."),
                                    new stat_info(StatusErrorCodes.STAT_GET_APP_VERSION_OK, 1160,   "Application version: {0}."),
                                    // File listing
                                    new stat_info(StatusErrorCodes.STAT_LIST_FILES,         1170,   "List file(s) {0}."),
                                    new stat_info(StatusErrorCodes.STAT_LIST_FILES_COUNT,   1180,   "Total file(s) found is {0}."),
                                    new stat_info(StatusErrorCodes.STAT_LIST_FILE_X,        1190,   "{0}, {1} bytes."),
                                    new stat_info(StatusErrorCodes.STAT_LIST_FILES_COMPL,   1200,   "File listing complete."),
                                    // Session complete
                                    new stat_info(StatusErrorCodes.STAT_SESSION_COMPLETE,   1210,   "Communication session complete."),
                                    new stat_info(StatusErrorCodes.STAT_OSECOMM_VERSION,    1220,   "Terminal OseComm protocol version {0}"),
                                    // Delete files
                                    new stat_info(StatusErrorCodes.STAT_DELETE_FILES,       1300,   "Delete file(s) {0}."),
                                    new stat_info(StatusErrorCodes.STAT_DELETE_FILES_COUNT, 1310,   "Deleting {0} file(s)."),
                                    new stat_info(StatusErrorCodes.STAT_DELETE_FILE_X,      1320,   "{0} deleted."),
                                    new stat_info(StatusErrorCodes.STAT_DELETE_FILES_COMPL, 1330,   "Deleting file(s) complete."),
                                    // Set variable(s)
                                    new stat_info(StatusErrorCodes.STAT_SET_VARIABLE,       1400,   "Setting variable: {0}={1}."),
                                    new stat_info(StatusErrorCodes.STAT_SET_VARIABLE_OK,    1410,   "Setting variable successful."),
                                    // Get variable(s)
                                    new stat_info(StatusErrorCodes.STAT_GET_VARIABLES,      1420,   "Getting variable(s): {0}."),
                                    new stat_info(StatusErrorCodes.STAT_GET_VARIABLES_COUNT, 1430,  "Found {0} variable(s)."),
                                    new stat_info(StatusErrorCodes.STAT_GET_VARIABLES_X,    1440,   "Received variable: {0}={1}."),
                                    new stat_info(StatusErrorCodes.STAT_GET_VARIABLES_COMPL, 1450,  "Getting variable(s) complete."),
                                    // This is the end
                                    new stat_info(StatusErrorCodes.COMM_OK,                 -1,      "")};

        /// <summary>
        /// Only code in the same assembly can create these, and every construction goes through
        /// SetStatusInfo.
        /// </summary>
        internal StatusInformationEventArgs(StatusErrorCodes errorStatus, string param1, string param2)
        {
            SetStatusInfo(errorStatus, param1, param2);
        }

        /// <summary>
        /// Example: STAT_RECEIVE_FILE_OK with "A.DAT" and "B.DAT" matches the row with status 1090
        /// and gives "Received file A.DAT stored as B.DAT." with UsedParams 2. param1.Length is
        /// read only after a match is found, so a null param1 raises NullReferenceException only
        /// for known codes. param2 is read only when param1 is non-empty.
        /// </summary>
        private void SetStatusInfo(StatusErrorCodes errorStatusCode, string param1, string param2)
        {
            _parameter1 = param1;
            _parameter2 = param2;
            _parameters = 0;
            // The sentinel row is never compared, because the loop condition checks for status -1
            // before the body runs.
            for (int i = 0; _informationStatus[i]._statusCode != -1; i++)
            {
                if (_informationStatus[i]._errorCode == errorStatusCode)
                {
                    // Every status in the table fits in a short, so this cast keeps its value.
                    _status = (short)_informationStatus[i]._statusCode;
                    // When param1 is empty, param2 is ignored even if it is set, and the template
                    // is returned unformatted. Any literal {0} or {1} in the template then stays
                    // in Information. For example, STAT_RECEIVE_FILE with no parameters gives
                    // "Receive file {0} from terminal."
                    if (param1.Length > 0)
                    {
                        if (param2.Length > 0)
                        {
                            // string.Format ignores arguments that the template does not use. So
                            // STAT_SET_VARIABLE_OK with two parameters still gives "Setting
                            // variable successful." while UsedParams reports 2.
                            _information = string.Format(_informationStatus[i]._infoMsg, param1, param2);
                            _parameters = 2;
                        }
                        else
                        {
                            // With a single argument, a template that contains {1} makes
                            // string.Format throw FormatException. Codes such as
                            // STAT_RECEIVE_FILE_OK, STAT_LIST_FILE_X and STAT_GET_VARIABLES_X
                            // therefore need both parameters to be non-empty.
                            _information = string.Format(_informationStatus[i]._infoMsg, param1);
                            _parameters = 1;
                        }
                    }
                    else
                        _information = _informationStatus[i]._infoMsg;

                    // Returning here stops the scan at the first matching row, which is why a
                    // later duplicate entry for the same code is never used.
                    return;
                }
            }
            // Reached only when no row before the sentinel matches. Status and Information become
            // -1 and "Unknown", UsedParams stays 0, and Param1 and Param2 still return the strings
            // that were passed in.
            _status = -1;
            _information = "Unknown";
        }

        /// <summary>
        /// Either a value from the table, or -1 when the code was not found.
        /// </summary>
        public short Status { get { return _status; } }
        public string Information { get { return _information; } }
        /// <summary>
        /// A value of 0 means Information is the raw template, or "Unknown", and was not passed
        /// through string.Format.
        /// </summary>
        public int UsedParams { get { return _parameters; } }
        /// <summary>
        /// These return the strings exactly as they were passed to the constructor, whether or not
        /// the message used them.
        /// </summary>
        public string Param1 { get { return _parameter1; } }
        public string Param2 { get { return _parameter2; } }
    }
}
