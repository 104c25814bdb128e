using NationalInstruments.VeriStand.WorkspaceMacro;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// This class is used by MacroRecorder to interface to LVClientMacroRecorder, not to be included
    /// as part of API. It is meant for internal use only and registered with Verifier/Simulator to
    /// receive macro comand lines.
    /// </summary>
    internal class MacroRecorderImpl : IMacroRecorder
    {
        private NationalInstruments.VeriStand.ClientAPI.ClientMacroRecorder _recorder;

        // The constructor
        public MacroRecorderImpl()
        {
            // get the singleton instance
            _recorder = ClientMacroRecorder.TheInstance;

            // event
            _recorder.ClientCallbackOnMacroCommandLine += sendOnMacroCommandLine;
        }

        ~MacroRecorderImpl()
        {
            if (_recorder != null)
            {
                _recorder.ClientCallbackOnMacroCommandLine -= sendOnMacroCommandLine;
            }
        }

        #region delegates

        public event DOnMacroCommandLine OnMacroCommandLine;

        public void sendOnMacroCommandLine(double seconds, string commandLine)
        {
            // With no subscribers the command line is dropped rather than raising a
            // NullReferenceException.
            if (OnMacroCommandLine != null)
                OnMacroCommandLine.Invoke(seconds, commandLine);
        }
        #endregion delegates

        #region methods

        /// <summary>
        /// This method causes the LVClientMacroRecorder to start recording macro commands.
        /// </summary>
        /// <returns>err.IsError tells if the command is sent correctly or not.</returns>
        public Error StartRecording()
        {
            _recorder.StartRecording();
            // Always NoError; nothing from the recorder call is turned into an Error here.
            return Error.NoError;
        }

        /// <summary>
        /// This method causes the LVClientMacroRecorder to stop recording macro commands.
        /// </summary>
        /// <returns>err.IsError tells if the command is sent correctly or not.</returns>
        public Error StopRecording()
        {
            _recorder.StopRecording();
            return Error.NoError;
        }

        /// <summary>
        /// This method causes to resume to recording state of a MacroRecorder.
        /// </summary>
        /// <returns>err.IsError tells if the command is sent correctly or not.</returns>
        public Error ResumeRecording()
        {
            _recorder.ResumeRecording();
            return Error.NoError;
        }

        /// <summary>
        /// This function saves the recorded macro to an XML document (.macro file).
        /// </summary>
        /// <returns>err.IsError tells if the command is sent correctly or not.</returns>
        public Error SaveMacro(string filePath)
        {
            Error err = Error.NoError;
            string reason;
            // A result of 1 maps to a code with no text, and 2 maps to a code that carries the
            // reason text. Any other result leaves NoError.
            switch (_recorder.SaveMacro(filePath, out reason))
            {
                case 1:
                    err = new Error(4294659541u);
                    break;
                case 2:
                    err = new Error(4294659542u, reason);
                    break;
            }
            return err;
        }

        public Error GetCommandLines(out CommandLineInfo[] commandLines)
        {
            // No try/catch here, so exceptions from the recorder reach the caller instead of
            // becoming an Error.
            return _recorder.GetCommandLines(out commandLines);
        }
        #endregion methods
    }
}
