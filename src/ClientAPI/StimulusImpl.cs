using System;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Concrete class for Stimulus API.
    /// </summary>
    partial class StimulusImpl : IStimulus
    {
        /// <summary>
        /// Gets the state of the profile manager.
        /// </summary>
        /// <param name="state">State of the profile manager.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error GetStimulusProfileManagerState(out StimulusState state)
        {
            // Preset so state is defined when the server call throws. In that case Stopped is
            // reported along with the error.
            state = StimulusState.Stopped;
            try
            {
                byte ret_state = 0;
                Error result = _server.GetStimulusProfileManagerState(out ret_state);
                // The cast happens whatever result holds and has no range check, so any byte the
                // server sends appears as a StimulusState value.
                state = (StimulusState)ret_state;
                return result;
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Gets the stimulus profile file that is currently being executed.
        /// </summary>
        /// <param name="file_path">The file path of the stimulus profile currently executing.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error GetStimulusProfileFile(out string file_path)
        {
            file_path = String.Empty;
            try
            {
                return _server.GetStimulusProfileFile(out file_path);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }


        /// <summary>
        /// Obtains a temporary lock on the stimulus profile manager.
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error ReserveStimulusProfileManager()
        {
            try
            {
                // The server writes the reservation id into _taskID. Run, Stop and Unreserve send
                // that id, and 0 means no reservation is held.
                return _server.ReserveStimulusProfileManager(out _taskID);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }


        /// <summary>
        /// Releases the temporary lock on the stimulus profile manager.
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error UnreserveStimulusProfileManager()
        {
            try
            {
                Error result;

                // With no reservation held, this returns NoError without contacting the server, so
                // repeated calls and the finalizer's call do nothing.
                if (_taskID != 0)
                {
                    result = _server.UnreserveStimulusProfileManager(_taskID);
                    if (!result.IsError)
                    {
                        // Cleared only after a successful release, so a failed release keeps the
                        // id and can be retried.
                        _taskID = 0;
                    }
                }
                else
                {
                    result = Error.NoError;
                }
                return result;
            }
            catch (System.Exception e)
            {
                // Catching here also keeps the finalizer, which calls this method, from throwing.
                return new Error(e);
            }
        }


        /// <summary>
        /// Run stimulus profile.
        /// </summary>
        /// <param name="file_path">The file path of the stimulus profile to be executed.</param>
        /// <param name="base_log_path">The file path to store all log/result files. If the value is empty, the default log/result directory will be used.</param>
        /// <param name="timeout">The time in seconds to wait for stimulus profile to stop before returning.</param>
        /// <param name="auto_start">Setting that indicates whether the stimulus profile should automatically execute when all of its pre-conditions are met.</param>
        /// <param name="stop_on_disconnect">Setting that indicates whether the stimulus profile should stop executing if the target disconnects from VeriStand Gateway.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error RunStimulusProfile(string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect)
        {
            try
            {
                // check the file exist
                System.IO.FileInfo fileinfo = new System.IO.FileInfo(file_path);
                // The FileInfo constructor throws for a null or empty path, and the catch turns
                // that into an Error. Exists is also false for a directory, which therefore gets
                // E_FILE_NOT_FOUND without reaching the server.
                if (!fileinfo.Exists)
                {
                    return (Error)ErrorCode.E_FILE_NOT_FOUND;
                }
                else
                {
                    // _taskID is 0 here unless ReserveStimulusProfileManager has succeeded, since
                    // this method does not reserve on its own.
                    return _server.RunStimulusProfile(_taskID, file_path, base_log_path, timeout, auto_start, stop_on_disconnect);                    
                }
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Stops the currently executing stimulus profile.
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error StopStimulusProfile()
        {
            try
            {
                // Sends the same reservation id as Run, which is 0 when nothing is reserved.
                return _server.StopStimulusProfile(_taskID);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Gets the result and results file generated in the last execution of a stimulus profile.
        /// </summary>
        /// <param name="result">The StimulusResult enumerate value of the last execution of stimulus profile.</param>
        /// <param name="file_result">The full file path of an xml file contains the stimulus profile execution results.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error GetStimulusProfileResult(out StimulusResult result, out string file_result)
        {
            // Preset so both out values are defined if the server call throws.
            file_result = String.Empty;
            result = StimulusResult.None;
            try
            {
                byte stimulusResult;
                // A call that returns always assigns its out arguments, so file_result holds the
                // server's value even when ret_value is an error.
                Error ret_value = _server.GetStimulusProfileResult(out stimulusResult, out file_result);                
                if (!ret_value.IsError) //only set stimulusResult if the return value is no error.
                    result = (StimulusResult)stimulusResult;
                return ret_value;
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }


        /// <summary>
        /// Run stimulus profile.
        /// </summary>
        /// <param name="file_path">The file path of the stimulus profile to be executed.</param>
        /// <param name="base_log_path">The file path to store all log/result files. If the value is empty, the default log/result directory will be used.</param>
        /// <param name="timeout">The time in seconds to wait for stimulus profile to stop before returning.</param>
        /// <param name="auto_start">Setting that indicates whether the stimulus profile should automatically execute when all of its pre-conditions are met.</param>
        /// <param name="stop_on_disconnect">Setting that indicates whether the stimulus profile should stop executing if the target disconnects from VeriStand Gateway.</param>
        /// <param name="parameter_files">if the stimulus profile has parameter bindings, the parameters will be updated when the stimulus profile starts execution
        /// so that they can be measured and asserted against before actually applying them. After the stimulus profile is finished, the parameters will have the values again applied in the parameter files.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error RunStimulusProfile(string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect, string[] parameter_files)
        {
            try
            {
                // check the file exist
                System.IO.FileInfo fileinfo = new System.IO.FileInfo(file_path);
                if (!fileinfo.Exists)
                {
                    // Same local existence check as the overload without parameter_files.
                    return (Error)ErrorCode.E_FILE_NOT_FOUND;
                }
                else
                {
                    // parameter_files is forwarded as given; a null or empty array is not checked
                    // here.
                    return _server.RunStimulusProfile(_taskID, file_path, base_log_path, timeout, auto_start, stop_on_disconnect, parameter_files);
                }
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }
    }
}
