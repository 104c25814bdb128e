/*
 * Records model, model manager, alarm, channel fault and channel value commands into an in-memory
 * Macro while recording is switched on, and can save that macro to a file or list it as command
 * lines. Callers reach five nested recorder objects through the Model, ModelManager, Alarm,
 * ChannelFault and Workspace fields. Each recorder method drops the call when _recordMode is off;
 * otherwise it builds a command, appends it to the shared Macro with the seconds elapsed since
 * StartRecording, and passes this object to the command's Accept. That visitor call reaches a
 * VisitMacroCmd overload, which formats a text line with the shared GenMacroCommandLine and raises
 * ClientCallbackOnMacroCommandLine, but only when someone has subscribed. The expected order is
 * StartRecording, the recorded calls, StopRecording, then SaveMacro, which will not write while
 * recording is on.
 */
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.WorkspaceMacro;
using System;
using System.Diagnostics.CodeAnalysis;



namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Class to record commands with Workspace class and store them in Macro format.
    /// </summary>
    internal class ClientMacroRecorder : IMacroCmdVisitor
    {
        /// <summary>
        /// Thread safe instance of class ClientMacroRecorder.
        /// </summary>
        public static ClientMacroRecorder TheInstance => SingletonCreator.TheInstance;
        /// <summary>
        /// Holder for the shared instance; its static field is set by the runtime's type
        /// initializer, which runs once, so concurrent first reads of TheInstance get the same
        /// object.
        /// </summary>
        private class SingletonCreator
        {
            /// <summary>
            /// The private constructor keeps the holder itself from being instantiated; only its
            /// static field is used.
            /// </summary>
            private SingletonCreator() { }            

            /// <summary>
            /// Built with the normal constructor, so the shared instance starts with recording off
            /// until StartRecording is called.
            /// </summary>
            internal static readonly ClientMacroRecorder TheInstance = new ClientMacroRecorder();
            
        }

        #region Constructor
        /// <summary>
        /// Class constructor.
        /// </summary>
        public ClientMacroRecorder()
        {
            // Recording starts off, so any sub-recorder call made before StartRecording or
            // ResumeRecording is dropped without touching the macro.
            StopRecording();
            _wsMacro = new Macro();
            // Each sub-recorder receives this instance so it can read _recordMode and append to
            // _wsMacro; nested classes may reach these private fields through that reference.
            Model = new ModelCommandRecorder(this);
            ModelManager = new ModelManagerCommandRecorder(this);
            Alarm = new AlarmCommandRecorder(this);
            ChannelFault = new ChannelFaultCommandRecorder(this);
            Workspace = new WorkspaceCommandRecorder(this);
            // One line generator is shared by every VisitMacroCmd overload, and each overload
            // reads its Value right after formatting.
            _genMacroCommandLine = new GenMacroCommandLine();
        }

        #endregion
                
        /// <summary>
        /// Event to call the client to display command lines
        /// </summary>
        public event DOnMacroCommandLine ClientCallbackOnMacroCommandLine;

        /// <summary>
        /// clear recording
        /// </summary>
        private void ClearRecording()
        {
            // Drops every command held in the macro; it is called only from StartRecording, so
            // StopRecording and SaveMacro leave the recorded commands in place.
            _wsMacro.clear();
        }

        /// <summary>
        /// Stop macro recording.
        /// </summary>
        public void StopRecording()
        {
            // Only closes the gate; the macro keeps its commands and start time, so
            // ResumeRecording continues the same recording.
            _recordMode = false;
        }

        /// <summary>
        /// Allow macro recording.
        /// </summary>
        public void ResumeRecording()
        {
            // Does not clear the macro or reset its start time, so after a pause offsets still
            // count from the original start: started at 0 s, stopped at 10 s, resumed at 30 s, a
            // command made at 31 s is stored at about 31 seconds, not 1 or 11.
            _recordMode = true;
        }

        /// <summary>
        /// Start a macro recording.
        /// </summary>
        public void StartRecording()
        {
            // Clearing and stamping the start time come before ResumeRecording opens the gate, so
            // no command can be captured against old contents or a previous start time.
            ClearRecording();
            // Local time is stored here, while ElapsedSeconds subtracts Commands.StartTimeUTC from
            // DateTime.UtcNow to compute each offset.
            _wsMacro.Commands.StartTime = DateTime.Now;
            ResumeRecording();
        }

        /// <summary>
        /// Save the macro recording to the specified file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="error">If the file path cannot be validated, the returned string specifies the error.</param>
        /// <returns>1 if a recording is in progress, 2 if the macro could not be written to the file, otherwise 0.</returns>
        public uint SaveMacro(string filePath, out string error)
        {
            // error stays empty unless SerializeTo fills it, so a return of 1 always comes with an
            // empty error string.
            error = string.Empty;
            // Saving happens only with the gate closed; the macro is not cleared by saving, so a
            // stopped recording can be written again to another path.
            if (!_recordMode)
            {
                // On failure the message SerializeTo wrote into error goes back to the caller
                // along with code 2.
                if (_wsMacro.SerializeTo(filePath, out error))
                {
                    return 0;// noError
                }
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// Return the number of seconds since the macro was started.
        /// </summary>
        private double ElapsedSeconds()
        {
            // Example: StartTimeUTC of 12:00:00.000 and a current UTC time of 12:00:02.500 give
            // 2.5, the offset each sub-recorder passes to Commands.Add.
            TimeSpan timeSpan = DateTime.UtcNow.Subtract(_wsMacro.Commands.StartTimeUTC);
            return timeSpan.TotalSeconds;
        }

        /// <summary>
        /// Get the CommandLines for a macro.
        /// </summary>
        /// <param name="commandLines">Out CommandLines array </param>
        /// <returns>Error.NoError</returns>
        public Error GetCommandLines(out CommandLineInfo[] commandLines)
        {
            // The table is built from the current macro whether or not recording is on, so calling
            // this during a recording lists the commands captured so far.
            GenMacroCmdTable format = new GenMacroCmdTable(_wsMacro);
            commandLines = format.GetCommandLines();
            // There is no failure path here; the result is always Error.NoError.
            return Error.NoError;

        }

        #region IMacroCmdVisitor implementation
        /// <inheritdoc />
        public Error VisitMacroCmd(AlarmCommand command, AlarmCommandSetData args)
        {
            // With no subscriber the line is not even formatted. The command was already added to
            // the macro before Accept, so this shortcut only affects the live display, and NoError
            // is returned.
            if(ClientCallbackOnMacroCommandLine == null)
            {
                return Error.NoError;
            }
            // Formats the command into _genMacroCommandLine.Value; the event below is raised with
            // that text whatever result comes back, and that result is then returned.
            Error result = _genMacroCommandLine.VisitMacroCmd(command, args);
            
            // The time shown to the subscriber is the command's own RelativeTime, not a fresh
            // ElapsedSeconds reading.
            ClientCallbackOnMacroCommandLine(command.RelativeTime, _genMacroCommandLine.Value);
            return result;
        }

        /// <inheritdoc />
        public Error VisitMacroCmd(AlarmCommand command, AlarmCommandSetEnabledState args)
        {
            // Same pattern as the other overloads: return NoError when unsubscribed, otherwise
            // format, raise the event and return the formatter's result.
            if (ClientCallbackOnMacroCommandLine == null)
            {
                return Error.NoError;
            }
            Error result = _genMacroCommandLine.VisitMacroCmd(command, args);

            ClientCallbackOnMacroCommandLine(command.RelativeTime, _genMacroCommandLine.Value);
            return result;
        }

        /// <inheritdoc />
        public Error VisitMacroCmd(AlarmCommand command, AlarmCommandSetMode args)
        {
            if (ClientCallbackOnMacroCommandLine == null)
            {
                return Error.NoError;
            }
            Error result = _genMacroCommandLine.VisitMacroCmd(command, args);

            ClientCallbackOnMacroCommandLine(command.RelativeTime, _genMacroCommandLine.Value);
            return result;
        }

        /// <inheritdoc />
        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandClearAllFaults args)
        {
            if (ClientCallbackOnMacroCommandLine == null)
            {
                return Error.NoError;
            }
            // Channel fault commands follow the same format-then-raise order; the text passed to
            // the event is whatever the shared generator holds after this call.
            Error result = _genMacroCommandLine.VisitMacroCmd(command, args);

            ClientCallbackOnMacroCommandLine(command.RelativeTime, _genMacroCommandLine.Value);
            return result;
        }

        /// <inheritdoc />
        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandClearFault args)
        {
            if (ClientCallbackOnMacroCommandLine == null)
            {
                return Error.NoError;
            }
            Error result = _genMacroCommandLine.VisitMacroCmd(command, args);

            ClientCallbackOnMacroCommandLine(command.RelativeTime, _genMacroCommandLine.Value);
            return result;
        }

        /// <inheritdoc />
        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandSetFaultValue args)
        {
            if (ClientCallbackOnMacroCommandLine == null)
            {
                return Error.NoError;
            }
            Error result = _genMacroCommandLine.VisitMacroCmd(command, args);

            ClientCallbackOnMacroCommandLine(command.RelativeTime, _genMacroCommandLine.Value);
            return result;
        }

        /// <inheritdoc />
        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandClearMultipleFaults args)
        {
            if (ClientCallbackOnMacroCommandLine == null)
            {
                return Error.NoError;
            }
            Error result = _genMacroCommandLine.VisitMacroCmd(command, args);

            ClientCallbackOnMacroCommandLine(command.RelativeTime, _genMacroCommandLine.Value);
            return result;
        }

        /// <inheritdoc />
        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandSetMultipleFaults args)
        {
            if (ClientCallbackOnMacroCommandLine == null)
            {
                return Error.NoError;
            }
            Error result = _genMacroCommandLine.VisitMacroCmd(command, args);

            ClientCallbackOnMacroCommandLine(command.RelativeTime, _genMacroCommandLine.Value);
            return result;
        }

        /// <inheritdoc />
        public Error VisitMacroCmd(WorkspaceMacro.ModelCommand command, ModelCommandSetExecutionState args)
        {
            if (ClientCallbackOnMacroCommandLine == null)
            {
                return Error.NoError;
            }
            // Model commands are qualified with WorkspaceMacro because ModelCommand here means the
            // macro command type, not the nested ModelCommandRecorder.
            Error result = _genMacroCommandLine.VisitMacroCmd(command, args);

            ClientCallbackOnMacroCommandLine(command.RelativeTime, _genMacroCommandLine.Value);
            return result;
        }

        /// <inheritdoc />
        public Error VisitMacroCmd(WorkspaceMacro.ModelCommand command, ModelCommandSaveState args)
        {
            if (ClientCallbackOnMacroCommandLine == null)
            {
                return Error.NoError;
            }
            Error result = _genMacroCommandLine.VisitMacroCmd(command, args);

            ClientCallbackOnMacroCommandLine(command.RelativeTime, _genMacroCommandLine.Value);
            return result;
        }

        /// <inheritdoc />
        public Error VisitMacroCmd(WorkspaceMacro.ModelCommand command, ModelCommandRestoreState args)
        {
            if (ClientCallbackOnMacroCommandLine == null)
            {
                return Error.NoError;
            }
            Error result = _genMacroCommandLine.VisitMacroCmd(command, args);

            ClientCallbackOnMacroCommandLine(command.RelativeTime, _genMacroCommandLine.Value);
            return result;
        }

        /// <inheritdoc />
        public Error VisitMacroCmd(ModelManagerCommand command, ModelManagerCommandSetParameterValues args)
        {
            if (ClientCallbackOnMacroCommandLine == null)
            {
                return Error.NoError;
            }
            Error result = _genMacroCommandLine.VisitMacroCmd(command, args);

            ClientCallbackOnMacroCommandLine(command.RelativeTime, _genMacroCommandLine.Value);
            return result;
        }


        /// <inheritdoc />
        public Error VisitMacroCmd(WorkspaceCommand command, WorkspaceCommandSetChannelValues args)
        {
            if (ClientCallbackOnMacroCommandLine == null)
            {
                return Error.NoError;
            }
            Error result = _genMacroCommandLine.VisitMacroCmd(command, args);

            ClientCallbackOnMacroCommandLine(command.RelativeTime, _genMacroCommandLine.Value);
            return result;
        }
        #endregion IMacroCmdVisitor implementation

        /// <summary>
        /// Front for model commands. Each method returns at once when the outer recorder's gate is
        /// off; otherwise it builds, appends and announces one command.
        /// </summary>
        public class ModelCommandRecorder
        {
            private ClientMacroRecorder _recorder;
            public ModelCommandRecorder(ClientMacroRecorder recorder)
            {
                _recorder = recorder;
            }

            public void SetExecutionState(string target, 
                           string modelpath, 
                           byte status)
            {
                // Reading the gate first means nothing is built or stored while stopped; the
                // arguments are not examined in that case.
                if (!_recorder._recordMode)
                    return;
                // The static factory on the macro command type builds the command object from the
                // raw arguments.
                CommandBase wsCmd = WorkspaceMacro.ModelCommand.SetExecutionState(target, modelpath, status);
                // The offset is taken at append time, so it measures seconds from StartRecording
                // to this call. wsCmd is passed by ref, so the Accept below runs on whatever
                // reference Add leaves in it.
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                // Accept hands the command to the outer recorder as its IMacroCmdVisitor, which
                // leads to the matching VisitMacroCmd overload and the client callback. This comes
                // after Add, so the command is stored even if nobody listens.
                wsCmd.Accept(_recorder);
            }

            public void SaveState(string target,
                       string modelPath,
                       string filePath)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = WorkspaceMacro.ModelCommand.SaveState(target, modelPath, filePath);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

            public void RestoreState(string target,
                       string modelPath,
                       string filePath)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = WorkspaceMacro.ModelCommand.RestoreState(target, modelPath,filePath);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

        }

        /// <summary>
        /// Front for model manager commands, with the same gate, append and Accept sequence as the
        /// model recorder.
        /// </summary>
        public class ModelManagerCommandRecorder
        {
            private ClientMacroRecorder _recorder;
            public ModelManagerCommandRecorder(ClientMacroRecorder recorder)
            {
                _recorder = recorder;
            }

            public void SetParameterValues(string target,
                          string[] parameters,
                          DataArray[] newValues)
            {
                if (!_recorder._recordMode)
                    return;
                // The recorder does not check the names or values arrays; whatever the factory
                // builds is stored as is.
                CommandBase wsCmd = ModelManagerCommand.SetParameterValues(target, parameters, newValues);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

            public void SetSingleParameterValue(string target,
                                        string parameter,
                                        double newValue)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = ModelManagerCommand.SetSingleParameterValue(target, parameter, newValue);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

            public void SetMultipleParameterValues(string target,
                                       string[] parameters,
                                       double[] newValues)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = ModelManagerCommand.SetMultipleParameterValues(target,
                                                                                    parameters,
                                                                                    newValues);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

            public void SetParameterVectorValues(string target,
                                      string parameter,
                                      double[] newValues)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = ModelManagerCommand.SetParameterVectorValues(target, parameter, newValues);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

        }

        /// <summary>
        /// Front for alarm commands, with the same gate, append and Accept sequence.
        /// </summary>
        public class AlarmCommandRecorder
        {
            private ClientMacroRecorder _recorder;
            public AlarmCommandRecorder(ClientMacroRecorder recorder)
            {
                _recorder = recorder;
            }

            public void SetData(string target,
                                      string alarmName,
                                      AlarmInfoType alarmInfo)
            {
                if (!_recorder._recordMode)
                    return;
                // The alarm settings reach the factory one property at a time rather than as the
                // alarmInfo object, so a setting missing from this argument list is not part of
                // the recorded command.
                CommandBase wsCmd = AlarmCommand.SetData(target,
                                      alarmName,
                                      alarmInfo.DelayDuration,
                                      alarmInfo.HighLimitChannelName,
                                      alarmInfo.HighLimit,
                                      alarmInfo.HighLimitIsConstant,
                                      alarmInfo.LowLimitChannelName,
                                      alarmInfo.LowLimit,
                                      alarmInfo.LowLimitIsConstant,
                                      alarmInfo.Priority,
                                      alarmInfo.State,
                                      alarmInfo.Mode,
                                      alarmInfo.ProcedureName,
                                      alarmInfo.TripValue,
                                      alarmInfo.WatchChannel);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

            public void SetEnabledState(string target,
                                      string alarmName,
                                      bool enabled)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = AlarmCommand.SetEnabledState(target, alarmName, enabled);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

            public void SetMode(string target,
                                      string alarmName,
                                      byte mode)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = AlarmCommand.SetMode(target, alarmName, mode);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }
        }

        /// <summary>
        /// Front for channel fault commands; channels are identified by name only.
        /// </summary>
        public class ChannelFaultCommandRecorder
        {
            private ClientMacroRecorder _recorder;
            public ChannelFaultCommandRecorder(ClientMacroRecorder recorder)
            {
                _recorder = recorder;
            }

            public void SetFaultValue(string chanName, double value)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = ChannelFaultCommand.SetFaultValue(chanName, value);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

            public void ClearFault(string chanName)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = ChannelFaultCommand.ClearFault(chanName);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

            /// <summary>
            /// Takes no arguments; the command's content comes entirely from the factory, and it is
            /// still stamped with its offset when added.
            /// </summary>
            public void ClearAllFaults()
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = ChannelFaultCommand.ClearAllFaults();
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

            /// <summary>
            /// chanNames and values are handed to the factory as given, without any length check
            /// here.
            /// </summary>
            public void SetMultipleFaults(string[] chanNames, double[] values)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = ChannelFaultCommand.SetMultipleFaults(chanNames, values);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

            public void ClearMultipleFaults(string[] channelNames)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = ChannelFaultCommand.ClearMultipleFaults(channelNames);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }
        }

        /// <summary>
        /// Front for channel value commands, with the same gate, append and Accept sequence as the
        /// other recorders.
        /// </summary>
        public class WorkspaceCommandRecorder
        {
            private ClientMacroRecorder _recorder;
            public WorkspaceCommandRecorder(ClientMacroRecorder recorder)
            {
                _recorder = recorder;
            }

            public void SetChannelValues(string[] channels, DataArray[] newValues)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = WorkspaceCommand.SetChannelValues(channels, newValues);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

            /// <summary>
            /// The single-value and vector helpers call factory methods of their own; the command
            /// they build decides which VisitMacroCmd overload Accept reaches.
            /// </summary>
            public void SetSingleChannelValue(string channel, double newValue)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = WorkspaceCommand.SetSingleChannelValue(channel, newValue);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

            public void SetMultipleChannelValues(string[] channels, double[] newValues)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = WorkspaceCommand.SetMultipleChannelValues(channels, newValues);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }

            public void SetChannelVectorValues(string channel, double[] newValues)
            {
                if (!_recorder._recordMode)
                    return;
                CommandBase wsCmd = WorkspaceCommand.SetChannelVectorValues(channel, newValues);
                _recorder._wsMacro.Commands.Add(_recorder.ElapsedSeconds(), ref wsCmd);
                wsCmd.Accept(_recorder);
            }
        }
        #region Members

        /// <summary>
        /// The one macro every sub-recorder appends to; it is assigned only in the constructor and
        /// only emptied by StartRecording.
        /// </summary>
        private Macro _wsMacro;
        /// <summary>
        /// Gate checked at the top of every sub-recorder method; it is false from construction
        /// until StartRecording or ResumeRecording, and SaveMacro writes only while it is false.
        /// </summary>
        private bool _recordMode;
        /// <summary>
        /// Public entry points assigned once in the constructor, each bound to this instance and
        /// its macro.
        /// </summary>
        public ModelCommandRecorder Model;
        public ModelManagerCommandRecorder ModelManager;
        public AlarmCommandRecorder Alarm;
        public ChannelFaultCommandRecorder ChannelFault;
        public WorkspaceCommandRecorder Workspace;
        /// <summary>
        /// Shared formatter whose Value holds the text of the command visited most recently.
        /// </summary>
        private GenMacroCommandLine _genMacroCommandLine;


        #endregion Members
    }
}
