using NationalInstruments.VeriStand.WorkspaceMacro;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// This class sends macro commands via VeriStand Interface. It acts as a visitor to send different macro commands.
    /// The commands are parameters in the Accept methods, and are members of the interfaces.
    /// </summary>
    internal class MacroCommandSender
        : IMacroCmdVisitor
    {
        /// <summary>
        /// Receives every command line this sender emits, through SendMacroCommandLine.
        /// </summary>
        private MacroPlayerImpl _player;
        private string _gatewayIPAddress;
        private Factory _interfaces;

        // data member used to generate a macro command line string
        private GenMacroCommandLine _genMacroCmdLine;

        // data member used to store timing and command line of the last command sent out
        private CommandLineInfo _lastCmd;
        /// <summary>
        /// These three interfaces are created once for the gateway and reused by every
        /// channel-fault, model-manager and workspace command. Alarm and model interfaces are
        /// fetched per command instead, because each command names its own target.
        /// </summary>
        private IChannelFault _iChannelFault;
        private IModelManager2 _iModelManager;
        private IWorkspace2 _iWorkspace;

        // The constructor
        public MacroCommandSender(MacroPlayerImpl player, string gatewayIPAddress)
        {
            _gatewayIPAddress = gatewayIPAddress;
            _player = player;
            _interfaces = new Factory();
            _iChannelFault = _interfaces.GetIChannelFault(_gatewayIPAddress);
            _iModelManager = _interfaces.GetIModelManager2(_gatewayIPAddress);
            _iWorkspace = _interfaces.GetIWorkspace2(_gatewayIPAddress);
            _genMacroCmdLine = new GenMacroCommandLine();
            // Starting at 0 seconds with an empty line means a failure before any command line was
            // emitted reports time=0 and an empty command.
            _lastCmd.seconds = 0;
            _lastCmd.cmdLine = string.Empty;
        }

        #region visible methods

        /// <summary>
        /// Calling this method, the client can issue any macro command contained in a workspace macro.
        /// </summary>
        /// <param name="command">is the macro attributes associated with a specific command</param>
        public Error IssueCommand(CommandBase command)
        {
            // send the command via interface wrappers
            Error err = command.Accept(this);
            if (err.Code != 0)
            {
                // Only failures are rewritten. The code is kept, and the message is prefixed with
                // the time and line of the last emitted command, e.g. time=2.5 seconds, then the
                // command line in quotes, then the core message after a blank line.
                err = new Error(err.Code,
                    "time=" + _lastCmd.seconds.ToString() +
                    " seconds, while executing \n'" +
                    _lastCmd.cmdLine + "'\n\n" + err.Message);
            }
            // On success the visitor's error is returned unchanged.
            return err;
        }

        #endregion visible methods

        #region visit methods called by Accept(visitor)

        /// <summary>
        /// This private method sends out a command line to the registered macro command delegate
        /// </summary>
        /// <param name="seconds">is the timing when the command took place</param>
        /// <param name="commandLine">is the equivalent command line string</param>
        private void SendMacroCommandLine(double seconds, string commandLine)
        {
            // save the relevant information, in case we need to give a more
            // detailed error message than what the core layer can give us.
            _lastCmd.seconds = seconds;
            _lastCmd.cmdLine = commandLine;
            // emit the command to the registered sink
            _player.SendMacroCommandLine(seconds, commandLine);
        }

        /// <summary>
        /// This method issues an Alarm.SetAllData macro command
        /// </summary>
        /// <param name="command"/>
        /// <param name="args"/>
        /// <returns>The error information tells if the command is successful or not</returns>
        public Error VisitMacroCmd(AlarmCommand command, AlarmCommandSetData args)
        {
            // send a signal of command line
            _genMacroCmdLine.VisitMacroCmd(command, args);
            // The command line is emitted before the alarm interface is called. The sink therefore
            // sees it even when the call fails, and IssueCommand's error text names this command
            // rather than the previous one. Every visitor below keeps the same order.
            SendMacroCommandLine(command.RelativeTime, _genMacroCmdLine.Value);

            // get the alarm interface
            IAlarm iAlarm = _interfaces.GetIAlarm(command.Target, command.Name, _gatewayIPAddress);

            // copy the data and send it to the alarm interface
            AlarmInfo alarmData = new AlarmInfo();
            // Only the watch channel's name is sent. Each limit carries its constant value, its
            // channel name and its IsConstant flag together.
            alarmData.WatchChannel = args.Watch.ChannelName;
            alarmData.HighLimit = args.HighLimit.Value;
            alarmData.HighLimitIsConstant = args.HighLimit.IsConstant;
            alarmData.HighLimitChannelName = args.HighLimit.ChannelName;
            alarmData.LowLimit = args.LowLimit.Value;
            alarmData.LowLimitIsConstant = args.LowLimit.IsConstant;
            alarmData.LowLimitChannelName = args.LowLimit.ChannelName;
            alarmData.DelayDuration = args.Delay.Duration;
            alarmData.TripValue = args.Trip.Value;
            // The procedure name is copied as given. The priority that follows maps High to 5, Low
            // to 25 and every other value, Custom included, to 15.
            alarmData.ProcedureName = args.Procedure.Name;
            // ignore the other priority type - so far, the only other type is "Custom". 
            alarmData.PriorityNumber = (uint)(args.Alarm.Priority == AlarmPriorityType.High ? 5
                : ((args.Alarm.Priority == AlarmPriorityType.Low) ? 25
                : /*...Medium*/ 15));
            // State and Mode are cast by numeric value, so the WorkspaceMacro and ClientAPI enums
            // must keep matching underlying values.
            alarmData.State = (NationalInstruments.VeriStand.ClientAPI.AlarmState)args.Alarm.State;
            alarmData.Mode = (NationalInstruments.VeriStand.ClientAPI.AlarmMode)args.Alarm.Mode;

            // no need to send other information
            return iAlarm.SetAlarmData(alarmData);
        }

        /// <summary>
        /// This method issues an Alarm.SetEnabledState macro command
        /// </summary>
        /// <param name="command"/>
        /// <param name="args"/>
        /// <returns>The error information tells if the command is successful or not</returns>
        public Error VisitMacroCmd(AlarmCommand command, AlarmCommandSetEnabledState args)
        {
            // send a signal of command line
            _genMacroCmdLine.VisitMacroCmd(command, args);
            SendMacroCommandLine(command.RelativeTime, _genMacroCmdLine.Value);

            // get the alarm interface, then call SetEnabledState()
            IAlarm iAlarm = _interfaces.GetIAlarm(command.Target, command.Name, _gatewayIPAddress);
            return iAlarm.SetEnabledState(args.Value);
        }

        /// <summary>
        /// This method issues an Alarm.SetAlarmMode() macro command
        /// </summary>
        /// <param name="command"/>
        /// <param name="args"/>
        /// <returns>The error information tells if the command is successful or not</returns>
        public Error VisitMacroCmd(AlarmCommand command, AlarmCommandSetMode args)
        {
            // send a signal of command line
            _genMacroCmdLine.VisitMacroCmd(command, args);
            SendMacroCommandLine(command.RelativeTime, _genMacroCmdLine.Value);

            // get the alarm interface, then call SetAlarmMode()
            IAlarm iAlarm = _interfaces.GetIAlarm(command.Target, command.Name, _gatewayIPAddress);
            // Cast by numeric value, as with the alarm data, so both AlarmMode enums must keep the
            // same underlying values.
            return iAlarm.SetAlarmMode((ClientAPI.AlarmMode)args.Value);
        }

        /// <summary>
        /// This method issues an ChannelFault.ClearAllFaults command
        /// </summary>
        /// <param name="command"/>
        /// <param name="args"/>
        /// <returns>The error information tells if the command is successful or not</returns>
        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandClearAllFaults args)
        {
            // send a signal of command line
            _genMacroCmdLine.VisitMacroCmd(command, args);
            SendMacroCommandLine(command.RelativeTime, _genMacroCmdLine.Value);

            // no args passed, because the instance was created at the start of the macro
            return _iChannelFault.ClearAllFaults();
        }

        /// <summary>
        /// This method issues an ChannelFault.ClearFault command
        /// </summary>
        /// <param name="command"/>
        /// <param name="args"/>
        /// <returns>The error information tells if the command is successful or not</returns>
        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandClearFault args)
        {
            // send a signal of command line
            _genMacroCmdLine.VisitMacroCmd(command, args);
            SendMacroCommandLine(command.RelativeTime, _genMacroCmdLine.Value);

            // no args passed, because the instance was created at the start of the macro
            return _iChannelFault.ClearFault(args.ChannelName);
        }

        /// <summary>
        /// This method issues an ChannelFault.SetFaultState command
        /// </summary>
        /// <param name="command"/>
        /// <param name="args"/>
        /// <returns>The error information tells if the command is successful or not</returns>
        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandSetFaultValue args)
        {
            // signal of command line
            _genMacroCmdLine.VisitMacroCmd(command, args);
            SendMacroCommandLine(command.RelativeTime, _genMacroCmdLine.Value);

            // no args passed, because the instance was created at the start of the macro
            return _iChannelFault.SetFaultValue(args.ChannelName, args.Value);
        }

        /// <summary>
        /// This method issues an ChannelFault.ClearMultipleFaults command
        /// </summary>
        /// <param name="command"/>
        /// <param name="args"/>
        /// <returns>The error information tells if the command is successful or not</returns>
        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandClearMultipleFaults args)
        {
            // send a signal of command line
            _genMacroCmdLine.VisitMacroCmd(command, args);
            SendMacroCommandLine(command.RelativeTime, _genMacroCmdLine.Value);

            // no args passed, because the instance was created at the start of the macro
            return _iChannelFault.ClearMultipleFaults(args.ChannelNames);
        }

        /// <summary>
        /// This method issues an ChannelFault.SetMultipleFaults command
        /// </summary>
        /// <param name="command"/>
        /// <param name="args"/>
        /// <returns>The error information tells if the command is successful or not</returns>
        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandSetMultipleFaults args)
        {
            // send a signal of command line
            _genMacroCmdLine.VisitMacroCmd(command, args);
            SendMacroCommandLine(command.RelativeTime, _genMacroCmdLine.Value);

            // no args passed, because the instance was created at the start of the macro
            // xml deserialization just translates vector to array of doubles
            return _iChannelFault.SetMultipleFaults(args.ChannelNames, args.Vector.Data);
        }

        /// <summary>
        /// This method issues an Model.SetExecutionState command
        /// </summary>
        /// <param name="command"/>
        /// <param name="args"/>
        /// <returns>The error information tells if the command is successful or not</returns>
        public Error VisitMacroCmd(WorkspaceMacro.ModelCommand command, ModelCommandSetExecutionState args)
        {
            // send a signal of command line
            _genMacroCmdLine.VisitMacroCmd(command, args);
            // In this method the unqualified ModelCommand in the cast below is the ClientAPI type.
            // The parameter is spelled WorkspaceMacro.ModelCommand to keep the two apart, and the
            // cast relies on matching numeric values.
            SendMacroCommandLine(command.RelativeTime, _genMacroCmdLine.Value);

            // get the interface named by the command
            IModel iModel = _interfaces.GetIModel(_gatewayIPAddress, command.Target, command.Path);

            // ask the server to execute the command...
            return iModel.SetModelExecutionState((ModelCommand)args.State);
        }

        /// <summary>
        /// This method issues an Model.SaveState command
        /// </summary>
        /// <param name="command"/>
        /// <param name="args"/>
        /// <returns>The error information tells if the command is successful or not</returns>
        public Error VisitMacroCmd(WorkspaceMacro.ModelCommand command, ModelCommandSaveState args)
        {
            // send a signal of command line
            _genMacroCmdLine.VisitMacroCmd(command, args);
            SendMacroCommandLine(command.RelativeTime, _genMacroCmdLine.Value);

            // get the interface named by the command
            IModel iModel = _interfaces.GetIModel(_gatewayIPAddress, command.Target, command.Path);

            // ask the server to execute the command...
            return iModel.SaveModelState(args.Filename);
        }

        /// <summary>
        /// This method issues an Model.RestoreState command
        /// </summary>
        /// <param name="command"/>
        /// <param name="args"/>
        /// <returns>The error information tells if the command is successful or not</returns>
        public Error VisitMacroCmd(WorkspaceMacro.ModelCommand command, ModelCommandRestoreState args)
        {
            // send a signal of command line
            _genMacroCmdLine.VisitMacroCmd(command, args);
            SendMacroCommandLine(command.RelativeTime, _genMacroCmdLine.Value);

            // get the interface named by the command
            IModel iModel = _interfaces.GetIModel(_gatewayIPAddress, command.Target, command.Path);

            // ask the server to execute the command...
            return iModel.RestoreModelState(args.Filename);
        }

        /// <summary>
        /// This method issues an ModelManager.SetParameterValues command
        /// </summary>
        /// <param name="command"/>
        /// <param name="args"/>
        /// <returns>The error information tells if the command is successful or not</returns>
        public Error VisitMacroCmd(ModelManagerCommand command, ModelManagerCommandSetParameterValues args)
        {
            // send a signal of command line
            _genMacroCmdLine.VisitMacroCmd(command, args);
            SendMacroCommandLine(command.RelativeTime, _genMacroCmdLine.Value);

            // copy data
            int nParams = args.Parameters.Count;
            // Names and values are parallel arrays: index i of each describes args.Parameters[i],
            // so both keep the same length and order. An empty parameter list sends two empty
            // arrays.
            string[] wkspParamNames = new string[nParams];
            DataArray[] wkspParamValues = new DataArray[nParams];
            for (int i = 0; i < nParams; i++)
            {
                ParameterType wkspParam = args.Parameters[i];
                wkspParamNames[i] = wkspParam.Name;
                wkspParamValues[i] = new DataArray();
                // Dim always holds two entries, rows then columns, and starts zero-filled.
                wkspParamValues[i].Dim = new uint[2];
                // An Item that is neither null, Vector nor Matrix leaves Dim at 0 x 0 and Value
                // unassigned.
                if (wkspParam.Item == null)
                {
                    // A null Item means the scalar held in Value, sent as a 1 x 1 array.
                    wkspParamValues[i].Dim[0] = 1;
                    wkspParamValues[i].Dim[1] = 1;
                    wkspParamValues[i].Value = new double[1];
                    wkspParamValues[i].Value[0] = wkspParam.Value;
                }
                else if (wkspParam.Item is Vector)
                {
                    Vector cVec = wkspParam.Item as Vector;
                    if (cVec.isRowVector)
                    {
                        // A row vector of n elements is sent as 1 x n, a column vector as n x 1.
                        // For example, 4 elements give 1 x 4 or 4 x 1.
                        wkspParamValues[i].Dim[0] = 1;
                        wkspParamValues[i].Dim[1] = cVec.nElems;
                    }
                    else
                    {
                        wkspParamValues[i].Dim[0] = cVec.nElems;
                        wkspParamValues[i].Dim[1] = 1;
                    }
                    wkspParamValues[i].Value = cVec.Data;
                }
                else if (wkspParam.Item is Matrix)
                {
                    Matrix cMat = wkspParam.Item as Matrix;
                    // A matrix keeps its own shape: rows, then columns.
                    wkspParamValues[i].Dim[0] = cMat.nRows;
                    wkspParamValues[i].Dim[1] = cMat.nCols;
                    wkspParamValues[i].Value = cMat.Data;
                }
            }

            // using the IModelManager interface wrapper to issue the command. 
            return _iModelManager.SetParameterValues(args.Target, wkspParamNames, wkspParamValues);
        }

        /// <summary>
        /// This method issues a Workspace.SetChannelValues command
        /// </summary>
        /// <param name="command"/>
        /// <param name="args"/>
        /// <returns>The error information tells if the command is successful or not</returns>
        public Error VisitMacroCmd(WorkspaceCommand command, WorkspaceCommandSetChannelValues args)
        {
            // send a signal of command line
            _genMacroCmdLine.VisitMacroCmd(command, args);
            SendMacroCommandLine(command.RelativeTime, _genMacroCmdLine.Value);

            // copy data
            int nChannels = args.Channels.Count;
            // Same scalar, vector and matrix conversion as SetParameterValues, applied to
            // channels; index i of both arrays describes args.Channels[i].
            string[] wkspChanNames = new string[nChannels];
            DataArray[] wkspChanValues = new DataArray[nChannels];
            for (int i = 0; i < nChannels; i++)
            {
                ChannelType wkspChannel = args.Channels[i];
                wkspChanNames[i] = wkspChannel.Name;
                wkspChanValues[i] = new DataArray();
                wkspChanValues[i].Dim = new uint[2];
                if (wkspChannel.Item == null)
                {
                    wkspChanValues[i].Dim[0] = 1;
                    wkspChanValues[i].Dim[1] = 1;
                    wkspChanValues[i].Value = new double[1];
                    wkspChanValues[i].Value[0] = wkspChannel.Value;
                }
                else if (wkspChannel.Item is Vector)
                {
                    Vector cVec = wkspChannel.Item as Vector;
                    if (cVec.isRowVector)
                    {
                        wkspChanValues[i].Dim[0] = 1;
                        wkspChanValues[i].Dim[1] = cVec.nElems;
                    }
                    else
                    {
                        wkspChanValues[i].Dim[0] = cVec.nElems;
                        wkspChanValues[i].Dim[1] = 1;
                    }
                    wkspChanValues[i].Value = cVec.Data;
                }
                else if (wkspChannel.Item is Matrix)
                {
                    Matrix cMat = wkspChannel.Item as Matrix;
                    wkspChanValues[i].Dim[0] = cMat.nRows;
                    wkspChanValues[i].Dim[1] = cMat.nCols;
                    wkspChanValues[i].Value = cMat.Data;
                }
            }

            // using the IWorkspace interface wrapper to issue the command. 
            return _iWorkspace.SetChannelValues(wkspChanNames, wkspChanValues);
        }

        #endregion visit methods called by Accept(visitor)
    };
}
