using System;
using System.Threading;
using NationalInstruments.VeriStand.Internal;
using NationalInstruments.VeriStand.WorkspaceMacro;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Serves all requests passed from MacroPlayer.
    /// </summary>
    internal class MacroPlayerImpl : IMacroPlayer
    {
        // data members
        private Macro _macro;
        private PlayModeEnum _playMode;
        private PlayStateEnum _playState;
        private Thread _playerThread;
        /// <summary>
        /// True only while the player thread is inside its timed wait between commands. StopPlaying
        /// reads it to choose between aborting and joining.
        /// </summary>
        private bool _playerProcedureSleeping;
        /// <summary>
        /// Set by StopPlaying. The player thread checks it before each command and again after each
        /// wake-up from a pause.
        /// </summary>
        private bool _stopPlayingCommand;
        /// <summary>
        /// Each Set releases one WaitOne and then resets. A Set made before the player thread
        /// reaches WaitOne stays pending, so that wait returns at once.
        /// </summary>
        private AutoResetEvent _pauseReleaseEvent;

        // util functions to issue Macro commands via VeriStand interface.
        private MacroCommandSender _macroCommandSender;

        #region the constructor

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="gatewayIPAddress">It is assumed that each MacroCommandSender is working with one gateway.
        /// Thus, the gateway IP address is passed to the constructor.</param>
        public MacroPlayerImpl(string gatewayIPAddress)
        {
            _macro = null;
            // The sender gets this player so every command line it emits is raised through
            // OnMacroCommandLine.
            _macroCommandSender = new MacroCommandSender(this, gatewayIPAddress);
            _pauseReleaseEvent = new AutoResetEvent(false);
            ResetState();
        }
        #endregion the constructor
        #region private helper utility

        /// <summary>
        /// helper to ResetState
        /// </summary>
        private void ResetState()
        {
            // _playerThread is cleared here, which is why StopPlaying and AbortPlaying copy it to
            // a local first.
            _playerThread = null;
            // Timing is ignored until PlayMacro sets a mode.
            _playMode = PlayModeEnum.IgnoreTiming;
            _playState = PlayStateEnum.NotPlaying;
            _stopPlayingCommand = false;
            _playerProcedureSleeping = false;
        }
        #endregion private helper utility

        #region delegates defined by MacroPlayer interface

        /// <summary>
        /// "OnMacroPercentComplete".
        /// </summary>
        public event DOnMacroPercentComplete OnMacroPercentComplete;

        /// <summary>
        /// These Send methods are called from the player thread, so event handlers run on that
        /// thread, not on the thread that called PlayMacro.
        /// </summary>
        public void SendPercentComplete(double percent)
        {
            if (OnMacroPercentComplete != null)
                OnMacroPercentComplete.Invoke(percent);
        }

        /// <summary>
        /// "OnMacroComplete".
        /// </summary>
        public event DOnMacroComplete OnMacroComplete;

        public void SendMacroComplete()
        {
            if (OnMacroComplete != null)
                OnMacroComplete.Invoke();
        }

        /// <summary>
        /// "OnMacroCommandLine".
        /// </summary>
        public event DOnMacroCommandLine OnMacroCommandLine;

        public void SendMacroCommandLine(double seconds, string commandLine)
        {
            if (OnMacroCommandLine != null)
                OnMacroCommandLine.Invoke(seconds, commandLine);
        }

        public event DOnMacroErrorMessage OnMacroErrorMessage;

        public void SendMacroErrorMessage(uint errCode, string errString)
        {
            if (OnMacroErrorMessage != null)
                OnMacroErrorMessage.Invoke(errCode, errString);
        }
        #endregion delegates defined MacroPlayer

        #region methods defined by IMacroPlayer

        /// <summary>
        /// Loads a macro file to a macro player. In other words, this method gets the macro commands
        /// ready to be played.
        /// </summary>
        /// <param name="filePath">The fullpath to a .macro file</param>
        public Error LoadMacro(string filePath)
        {
            // default return value
            Error err = Error.NoError;

            // can't load a macro if the macro player is not Stopped. In other words,
            // change to another macro requires first stop the player.
            if (_playState != PlayStateEnum.NotPlaying)
                err = new Error(4294659545u);

            // try loading a macro
            else
            {
                string reason;
                // The schema is looked up under the common application data folder, in Workspace
                // Macro/Workspace Macro.xsd, and the macro file is validated against it.
                string schemaPath = DirectoryUtilities.CommonApplicationData;
                schemaPath = System.IO.Path.Combine(schemaPath, "Workspace Macro", "Workspace Macro.xsd");
                // On failure the reason from deserialization is returned as the error message.
                if (Macro.DeserializeFrom(filePath, schemaPath, out _macro, out reason))
                    err = Error.NoError;
                else
                    err = new Error(4294659546u, reason);
            }
            return err;
        }

        /// <summary>
        /// Once a macro is loaded, client may be interested in getting the equivalent command line
        /// of each macro command.
        /// </summary>
        /// <param name="commandLines">an array containing timing and command line being parsed from each command.</param>
        /// <returns>If an error occurs, the err.Code and err.Reason will indicate the reason of the error.</returns>
        public Error GetCommandLines(out CommandLineInfo[] commandLines)
        {
            //create a GenMacroCmdTable instance to parse each macro command into equivalent command lines
            GenMacroCmdTable genTable = new GenMacroCmdTable(_macro);
            commandLines = genTable.GetCommandLines();
            return Error.NoError;
        }

        /// <summary>
        /// Queries the macro player state
        /// </summary>
        /// <returns>PlayStateEnum, indicating if the macro player is in Playing, Paused or NotPlaying state.</returns>
        public PlayStateEnum PlayState()
        {
            return _playState;
        }

        /// <summary>
        /// Plays the macro file of the macro player.
        /// </summary>
        /// <param name="option">tells whether the timing of the commands is used or ignored</param>
        public Error PlayMacro(PlayModeEnum option)
        {
            // can't play macro unless the client stop current one.
            if (_playState != PlayStateEnum.NotPlaying)
                return new Error(4294659545u);

            // make sure a macro has been load
            if (_macro == null)
                return new Error(4294659544u);

            // initialize state variables
            _playMode = option;
            // State becomes Playing before the thread starts, so a second PlayMacro or a LoadMacro
            // made meanwhile is refused with the not-stopped code.
            _playState = PlayStateEnum.Playing;

            // create a playing thread
            _playerThread = new Thread(new ParameterizedThreadStart(PlayerProcedure));
            // The instance is passed as the thread argument because PlayerProcedure is static.
            _playerThread.Start(this);

            // no error
            return Error.NoError;
        }

        /// <summary>
        /// This method forces the client thread to wait until the macroplayer finishes playing
        /// </summary>
        /// <returns>always no error</returns>
        public Error Wait()
        {
            if (_playerThread != null)
            {
                try
                {
                    // Blocks until PlayerProcedure has finished, including its finally block that
                    // resets the state.
                    _playerThread.Join();
                }
                catch (NullReferenceException)
                {
                    // do not care NullReferenceException,
                    // Please refer to the comments in PausePlaying, ResumePlaying, StopPlaying
                    // and AbortPlaying functions.
                }
            }
            return Error.NoError;
        }

        /// <summary>
        /// This method pauses playing a macro file.
        /// </summary>
        /// <returns>err.Code will be non-zero value if the player is already stopped</returns>
        public Error PausePlaying()
        {
            /* _playerThread won't get set to null unless StopPlaying or AbortPlaying is called.
             * When that happens _playState will also get set to NotPlaying. Thus, the if() statement
             * here does not cause exception of accessing a member of a NULL object, even though
             * _playerThread is set to null in StopPlaying or AbortPlaying. We allow the above two
             * functions to set _playerThread to null instead of in ResetState, is because we need
             * non-null thread state information in those two functions.
             */
            if (_playerThread == null)
                return new Error(4294659543u);

            // pause the player only when it is in Playing state
            if (_playState == PlayStateEnum.Playing)
                _playState = PlayStateEnum.Paused;

            // Pausing only takes effect when the player thread next reaches the top of its loop; a
            // command being issued or a sleep in progress completes first. Calling this while
            // already Paused, or while not playing, changes nothing and still returns NoError.
            return Error.NoError;
        }

        /// <summary>
        /// This method resumes playing a paused macro.
        /// </summary>
        /// <returns>err.Code will be non-zero value if the player is already stopped</returns>
        public Error ResumePlaying()
        {
            /* _playerThread won't get set to null unless StopPlaying or AbortPlaying is called.
             * When that happens _playState will also get set to NotPlaying. Thus, the if() statement
             * here does not cause exception of accessing a member of a NULL object, even though
             * _playerThread is set to null in StopPlaying or AbortPlaying. We allow the above two
             * functions to set _playerThread to null instead of in ResetState, is because we need
             * non-null thread state information in those two functions.
             */
            if (_playerThread == null)
                return new Error(4294659543u);

            // resume the player only when it is in Paused state
            if (_playState == PlayStateEnum.Paused)
            {
                // the player procedure will pause at the previous WaitOne() function call.
                // setting the event signal will resume the .macro play procedure.
                _pauseReleaseEvent.Set();
            }

            // The state stays Paused until the player thread wakes and sets Playing itself.
            // Calling this when not Paused does nothing.
            return Error.NoError;
        }
        /// <summary>
        /// This method stops playing a macro.
        /// </summary>
        /// <returns>always no error</returns>
        public Error StopPlaying()
        {
            // when a macro player is in NotPlaying state, no errors raise
            Thread playerThread = _playerThread;
            // Copied to a local because the player thread's finally calls ResetState, which can
            // null _playerThread while this method still needs the thread.
            if (playerThread == null)
                return Error.NoError;

            // tell the player procedure to stop before the next command.
            _stopPlayingCommand = true;

            // if asleep, AbortPlaying diretely...
            if (_playerProcedureSleeping)
            {
                // A sleeping thread would only see the stop flag after its whole wait, which can
                // last many seconds, so it is aborted instead of joined.
                _playerProcedureSleeping = false;
                AbortPlaying();
            }
            else
            {
                // if the player is Paused, set the event to resume play procedure.
                // since _stopPlayingCommand is set to true, the player will stop.
                if (_playState == PlayStateEnum.Paused)
                    _pauseReleaseEvent.Set();

                // wait until the player procedure stops.
                playerThread.Join();
            }

            // restore all member data to its default value
            ResetState();

            return Error.NoError;
        }

        /// <summary>
        /// This method aborts a macro instantly. Preferably, the client should call StopPlaying( )
        /// to orderly terminate a .macro play procedure. Calling AbortPlaying( ) will throw an aborting
        /// exception to kill the play procedure thread, which is not recommended.
        /// </summary>
        /// <returns>always no error</returns>
        public Error AbortPlaying()
        {
            /* This corner case occurs when the Abort function is called before Play a mcaro.
             * The expected behavor is no-op, instead of crash.
             */
            Thread playerThread = _playerThread;
            // Local copy for the same reason as in StopPlaying.
            if (playerThread == null)
                return Error.NoError;

            // kill the thread, and wait until it has ended, so that it can't reset a player that plays again
            playerThread.Abort();
            playerThread.Join();

            // restore all member data to its default value
            ResetState();

            return Error.NoError;
        }

        #endregion methods defined by IMacroPlayer
        /// <summary>
        /// Thread procedure. When a ParameterizedThread starts,
        /// it is called by System.Threading.Thread.Start(this)
        /// </summary>
        private static void PlayerProcedure(object argument)
        {
            // argument is a MacroPlayer instance passed in Thread.Start();
            MacroPlayerImpl mplay = argument as MacroPlayerImpl;

            // However the loop ends — after the last command, on a stop, or on an abort — the
            // finally block raises OnMacroComplete and resets the state to NotPlaying.
            try
            {
                // access the Macro data member within a try..catch block, 
                Macro macro = mplay._macro;

                // loop variables
                int nCmds = macro.Commands.Items.Count;
                double prevCommandTime = 0, lastCommandTime;
                // The last command's scheduled time serves as the expected total duration. An
                // empty macro gives 0, skips the loop and still raises completion.
                lastCommandTime = nCmds > 0 ? macro.Commands.Items[nCmds - 1].RelativeTime : 0;

                // get current UTC time to mark the starting of the play procedure
                DateTime refTime = DateTime.UtcNow;

                // Stop and pause requests are only acted on here, between commands.
                for (int i = 0; i < nCmds; i++)
                {
                    // end playing procedure when client issues stop command
                    if (mplay._stopPlayingCommand)
                        break;

                    // When paused, wait until being called by ResumePlaying...
                    if (mplay._playState == PlayStateEnum.Paused)
                    {
                        // Thread worker function pauses execution here until released by the signal
                        // sent by a client thread calling macroPlayer.ResumePlaying( ).
                        mplay._pauseReleaseEvent.WaitOne();
                        // It is possible that StopPlay was called when play procedure is waiting on
                        // this AutoResetEvent, i.e., while playing state is still Paused. In which
                        // case, an endless loop will occur unless we check the StopPlay flag. In
                        // other words, StopPlay needs to check the Play state to send a signal. In
                        // the case of pause, this function(PlayerProcedure) will be waken up by a
                        // resume signal. Thus, this function can not assune that it is waken up by
                        // a resume signal, and need to check StopPlay status.
                        if (mplay._stopPlayingCommand)
                            break;
                        // otherwise, set the play state to Playing
                        mplay._playState = PlayStateEnum.Playing;
                    }

                    // play the macro according to its timing
                    CommandBase command = macro.Commands.Items[i];
                    // The scheduled time is kept because RelativeTime is overwritten below and
                    // must be restored for later plays and for GetCommandLines.
                    double wantedCommandTime = command.RelativeTime;

                    // the player will skip sleeping if RelativeMode::Ignore
                    if (mplay._playMode == PlayModeEnum.UseTiming)
                    {
                        // flag when sleeping - execuse me...
                        mplay._playerProcedureSleeping = true;
                        // how long need to wait between successive commands
                        double sleepTime = wantedCommandTime - prevCommandTime;
                        // convert weird fractional seconds to integer msec
                        int sleepTimeMsec = (int)(1000 * sleepTime);
                        // The wait is the scheduled gap to the previous command, truncated to
                        // whole milliseconds: 1.2345 s after a command at 0.5 s gives 734 ms. Gaps
                        // under 1 ms and commands earlier than the previous one do not sleep. The
                        // gap is taken from scheduled times, so time spent issuing the previous
                        // command is not subtracted.
                        if (sleepTimeMsec > 0)
                        {
                            // take a break - and be there or be square...
                            Thread.Sleep(sleepTimeMsec);
                        }
                        // now awake
                        mplay._playerProcedureSleeping = false;
                    }

                    // compute actual relative time, based on reference time mark
                    TimeSpan actualCommandTime = DateTime.UtcNow.Subtract(refTime);
                    // Elapsed time is measured from refTime, which is taken just before the loop.
                    // It replaces RelativeTime while the command is issued, so the emitted command
                    // line and any error text show when it actually ran.
                    double timeInSeconds = actualCommandTime.TotalSeconds;

                    // update the real relative time of the command
                    command.RelativeTime = timeInSeconds;

                    // issue a macro command
                    Error err = mplay._macroCommandSender.IssueCommand(command);
                    // A failed command is reported through OnMacroErrorMessage, and playback
                    // continues with the next one.
                    if (err.Code != 0)
                    {
                        mplay.SendMacroErrorMessage(err.Code, err.Message);
                    }

                    // restore the original (relative) time
                    command.RelativeTime = wantedCommandTime;

                    // send notification on the percentage of completion
                    double estimatedTotalTime = lastCommandTime + (timeInSeconds - wantedCommandTime);
                    // The expected total shifts by how late this command ran. With the last
                    // command at 10 s and this one scheduled at 4 s but run at 4.5 s, the total is
                    // 10.5 s and 42.9 percent is reported.
                    double percentCompleted = timeInSeconds / estimatedTotalTime * 100;
                    mplay.SendPercentComplete(percentCompleted);

                    // before executing the next command...
                    prevCommandTime = wantedCommandTime;
                }
            }
            catch (ThreadAbortException ex)
            {
                // if ThreadAbortException thrown, it means client called
                // MacroPlayer::Abort( ), which kill this thread.
                NationalInstruments.VeriStand.ClientAPI.Error err = new Error(ex);
            }
            finally
            {

                // the player is stopped at this point...
                mplay.SendMacroComplete();

                // restore all data to original values
                mplay.ResetState();
            }
        }
    };
}
