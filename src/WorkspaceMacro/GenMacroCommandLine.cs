/*
 * Turns a macro into text, one line per command. GenMacroCmdTable walks the commands in order and
 * calls Accept on each with one shared GenMacroCommandLine. The matching VisitMacroCmd overload
 * then writes that command's text into Value. Because Value is overwritten on every visit, the
 * table reads it straight after each Accept. If Accept returns an error, the table uses the
 * error's message instead. Every number is written with the invariant culture, so the text does
 * not depend on the thread's culture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.WorkspaceMacro
{
    /// <summary>
    /// A macro command as text, and the seconds between the start of the macro and the command.
    /// </summary>
    public struct CommandLineInfo
    {
        /// <summary>
        /// Copied from the command's RelativeTime.
        /// </summary>
        public double seconds;
        public string cmdLine;
    }

    /// <summary>
    /// Makes the command lines of all the commands of a macro.
    /// </summary>
    public class GenMacroCmdTable
    {
        /// <summary>
        /// May be null; GetCommandLines then yields an empty array.
        /// </summary>
        private readonly Macro _macro;

        public GenMacroCmdTable(Macro macro)
        {
            _macro = macro;
        }

        /// <summary>
        /// Returns one entry per command in recorded order, or an empty array when the macro or its
        /// Commands is null.
        /// </summary>
        public CommandLineInfo[] GetCommandLines()
        {
            if (_macro == null || _macro.Commands == null)
            {
                return new CommandLineInfo[0];
            }
            List<CommandBase> commands = _macro.Commands.Items;
            CommandLineInfo[] lines = new CommandLineInfo[commands.Count];
            // A single generator serves every command, so its Value holds only the most recently
            // visited command's text.
            GenMacroCommandLine generator = new GenMacroCommandLine();
            for (int i = 0; i < commands.Count; i++)
            {
                Error error = commands[i].Accept(generator);
                lines[i].seconds = commands[i].RelativeTime;
                // The error check comes first because the NoOperation path does not touch Value,
                // which would still hold the previous command's line.
                lines[i].cmdLine = error.IsError ? error.Message : generator.Value;
            }
            return lines;
        }
    }

    /// <summary>
    /// Makes a one-line text of a macro command, for example "Workspace.SetChannelValues(Targets/Controller/A = 2.5)".
    /// </summary>
    public class GenMacroCommandLine : IMacroCmdVisitor
    {
        public GenMacroCommandLine()
        {
            Value = string.Empty;
        }

        /// <summary>
        /// The text of the last visited command.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// A missing Watch or Procedure appends nothing, because appending a null string adds no
        /// text; a missing Delay or Trip prints 0. Priority, State and Mode appear only when Alarm
        /// is set. For example, target T and name A start "Alarm.SetData(T/A, Watch = ...".
        /// </summary>
        public Error VisitMacroCmd(AlarmCommand command, AlarmCommandSetData args)
        {
            StringBuilder line = new StringBuilder();
            line.Append("Alarm.SetData(").Append(Join(command.Target, command.Name));
            line.Append(", Watch = ").Append(args.Watch?.ChannelName);
            line.Append(", HighLimit = ").Append(Limit(args.HighLimit));
            line.Append(", LowLimit = ").Append(Limit(args.LowLimit));
            line.Append(", Delay = ").Append(Number(args.Delay == null ? 0 : args.Delay.Duration));
            line.Append(", Trip = ").Append(Number(args.Trip == null ? 0 : args.Trip.Value));
            line.Append(", Procedure = ").Append(args.Procedure?.Name);
            if (args.Alarm != null)
            {
                line.Append(", Priority = ").Append(args.Alarm.Priority);
                line.Append(", State = ").Append(args.Alarm.State);
                line.Append(", Mode = ").Append(args.Alarm.Mode);
            }
            Value = line.Append(')').ToString();
            return Error.NoError;
        }

        public Error VisitMacroCmd(AlarmCommand command, AlarmCommandSetEnabledState args)
        {
            // The bool is written as lowercase "true" or "false".
            Value = "Alarm.SetEnabledState(" + Join(command.Target, command.Name) + ", " + (args.Value ? "true" : "false") + ")";
            return Error.NoError;
        }

        public Error VisitMacroCmd(AlarmCommand command, AlarmCommandSetMode args)
        {
            Value = "Alarm.SetMode(" + Join(command.Target, command.Name) + ", " + args.Value + ")";
            return Error.NoError;
        }

        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandClearAllFaults args)
        {
            Value = "ChannelFault.ClearAllFaults()";
            return Error.NoError;
        }

        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandClearFault args)
        {
            Value = "ChannelFault.ClearFault(" + args.ChannelName + ")";
            return Error.NoError;
        }

        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandSetFaultValue args)
        {
            Value = "ChannelFault.SetFaultValue(" + args.ChannelName + " = " + Number(args.Value) + ")";
            return Error.NoError;
        }

        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandClearMultipleFaults args)
        {
            // A null name list prints as "ChannelFault.ClearMultipleFaults()".
            Value = "ChannelFault.ClearMultipleFaults(" + string.Join(", ", args.ChannelNames ?? new string[0]) + ")";
            return Error.NoError;
        }

        /// <summary>
        /// Names pair with values by index. A name with no value shows "?" and extra values are
        /// dropped: names [A, B] with data [1] give "ChannelFault.SetMultipleFaults(A = 1, B = ?)".
        /// </summary>
        public Error VisitMacroCmd(ChannelFaultCommand command, ChannelFaultCommandSetMultipleFaults args)
        {
            string[] names = args.ChannelNames ?? new string[0];
            double[] values = args.Vector?.Data ?? new double[0];
            string[] pairs = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                pairs[i] = names[i] + " = " + (i < values.Length ? Number(values[i]) : "?");
            }
            Value = "ChannelFault.SetMultipleFaults(" + string.Join(", ", pairs) + ")";
            return Error.NoError;
        }

        public Error VisitMacroCmd(ModelCommand command, ModelCommandSetExecutionState args)
        {
            // The byte is cast to the ClientAPI.ModelCommand enum so that its name is printed; a
            // byte with no matching member prints as its number.
            Value = "Model.SetExecutionState(" + Join(command.Target, command.Path) + ", " + (ClientAPI.ModelCommand)args.State + ")";
            return Error.NoError;
        }

        public Error VisitMacroCmd(ModelCommand command, ModelCommandSaveState args)
        {
            Value = "Model.SaveState(" + Join(command.Target, command.Path) + ", " + args.Filename + ")";
            return Error.NoError;
        }

        public Error VisitMacroCmd(ModelCommand command, ModelCommandRestoreState args)
        {
            Value = "Model.RestoreState(" + Join(command.Target, command.Path) + ", " + args.Filename + ")";
            return Error.NoError;
        }

        public Error VisitMacroCmd(ModelManagerCommand command, ModelManagerCommandSetParameterValues args)
        {
            List<string> pairs = new List<string>();
            foreach (ParameterType parameter in args.Parameters)
            {
                pairs.Add(parameter.Name + " = " + Item(parameter.Item, parameter.Value));
            }
            // A non-empty target is written as a prefix, giving for example
            // "ModelManager.SetParameterValues(T: Gain = 2)".
            string target = string.IsNullOrEmpty(args.Target) ? string.Empty : args.Target + ": ";
            Value = "ModelManager.SetParameterValues(" + target + string.Join(", ", pairs) + ")";
            return Error.NoError;
        }

        public Error VisitMacroCmd(WorkspaceCommand command, WorkspaceCommandSetChannelValues args)
        {
            List<string> pairs = new List<string>();
            foreach (ChannelType channel in args.Channels)
            {
                pairs.Add(channel.Name + " = " + Item(channel.Item, channel.Value));
            }
            Value = "Workspace.SetChannelValues(" + string.Join(", ", pairs) + ")";
            return Error.NoError;
        }

        /// <summary>
        /// An empty or null target leaves the bare name: ("T", "A") gives "T/A", and ("", "A")
        /// gives "A".
        /// </summary>
        private static string Join(string target, string name)
        {
            return string.IsNullOrEmpty(target) ? name : target + "/" + name;
        }

        /// <summary>
        /// A null limit prints as nothing, a constant limit as its number, and any other limit as
        /// its channel name.
        /// </summary>
        private static string Limit(AlarmLimitType limit)
        {
            if (limit == null)
            {
                return string.Empty;
            }
            return limit.IsConstant ? Number(limit.Value) : limit.ChannelName;
        }

        private static string Number(double value)
        {
            // The invariant culture makes 2.5 print as "2.5" on every machine, never "2,5".
            return value.ToString(CultureInfo.InvariantCulture);
        }

        // Values in brackets, rows separated by ";": [1, 2, 3] is a row, [1; 2; 3] a column.
        private static string Item(object item, double scalar)
        {
            // A row vector sets the row length to its element count, so it prints as one row. A
            // column vector uses a row length of 1, so three elements print as "[1; 2; 3]".
            if (item is Vector vector)
            {
                return Elements(vector.Data, vector.isRowVector ? vector.nElems : 1);
            }
            if (item is Matrix matrix)
            {
                return Elements(matrix.Data, matrix.nCols);
            }
            // The scalar is used only when item is neither a Vector nor a Matrix.
            return Number(scalar);
        }

        /// <summary>
        /// columns is the row length: data [1, 2, 3, 4] with 2 columns gives "[1, 2; 3, 4]". A
        /// columns value of 0 is checked first, which avoids a modulo by zero and separates every
        /// element with a comma.
        /// </summary>
        private static string Elements(double[] data, uint columns)
        {
            StringBuilder text = new StringBuilder("[");
            // Null data prints as "[]".
            data = data ?? new double[0];
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    text.Append(columns != 0 && i % columns == 0 ? "; " : ", ");
                }
                text.Append(Number(data[i]));
            }
            return text.Append(']').ToString();
        }
    }
}
