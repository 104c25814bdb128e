/*
 * Lists one overload for each pairing of command class and operation payload. A command's Accept
 * chooses the overload from its payload's runtime type and returns that overload's Error
 * unchanged. Adding an operation means a new overload here, an implementation in every visitor and
 * a branch in the matching Accept.
 */
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.WorkspaceMacro
{
    /// <summary>
    /// Receives a macro command together with its operation. CommandBase.Accept calls the overload for the operation.
    /// </summary>
    public interface IMacroCmdVisitor
    {
        /// <summary>
        /// The command is passed beside its payload so an implementation can read shared fields
        /// such as Target and Name, as GenMacroCommandLine does.
        /// </summary>
        Error VisitMacroCmd(AlarmCommand command, AlarmCommandSetData args);

        Error VisitMacroCmd(AlarmCommand command, AlarmCommandSetEnabledState args);

        Error VisitMacroCmd(AlarmCommand command, AlarmCommandSetMode args);

        Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandClearAllFaults args);

        Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandClearFault args);

        Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandSetFaultValue args);

        Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandClearMultipleFaults args);

        Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandSetMultipleFaults args);

        Error VisitMacroCmd(ModelCommand command, ModelCommandSetExecutionState args);

        Error VisitMacroCmd(ModelCommand command, ModelCommandSaveState args);

        Error VisitMacroCmd(ModelCommand command, ModelCommandRestoreState args);

        Error VisitMacroCmd(ModelManagerCommand command, ModelManagerCommandSetParameterValues args);

        Error VisitMacroCmd(WorkspaceCommand command, WorkspaceCommandSetChannelValues args);
    }
}
