using System;
using System.Runtime.Serialization;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// The result of every call to the gateway: a code (0 when there is no error) and a message.
    /// </summary>
    [DataContract(Namespace = "http://www.ni.com/VeriStand")]
    public class Error
    {
        public Error(uint code, string message)
        {
            Code = code;
            Message = message ?? string.Empty;
        }

        public Error(uint code)
            : this(code, string.Empty)
        {
        }

        public Error(ErrorCode code, string message)
            : this(unchecked((uint)code), message)
        {
        }

        public Error(ErrorCode code)
            : this(code, code.ToString())
        {
        }

        public Error(ClientErrors code, string message)
            : this(unchecked((uint)code), message)
        {
        }

        public Error(ClientErrors code)
            : this(code, code.ToString())
        {
        }

        public Error(Exception ex)
            : this(ErrCode.CvtExcepToErrCode(ex), ex.Message)
        {
        }

        /// <summary>
        /// An error with code 0.
        /// </summary>
        public static Error NoError
        {
            get { return new Error(0u); }
        }

        [DataMember]
        public uint Code { get; private set; }

        [DataMember]
        public string Message { get; private set; }

        public ErrorCode ErrorCode
        {
            get { return unchecked((ErrorCode)Code); }
        }

        public bool IsError
        {
            get { return Code != 0; }
        }

        public override string ToString()
        {
            return IsError ? string.Format("Error {0}: {1}", unchecked((int)Code), Message) : "No error";
        }

        public static implicit operator bool(Error error)
        {
            return error.IsError;
        }

        public static implicit operator Error(ClientErrors code)
        {
            return new Error(code);
        }

        public static explicit operator Error(ErrorCode code)
        {
            return new Error(code);
        }

        public static explicit operator Error(uint code)
        {
            return new Error(code);
        }

        public static explicit operator uint(Error error)
        {
            return error.Code;
        }
    }

    /// <summary>
    /// Error codes of the VeriStand gateway and client API.
    /// </summary>
    public enum ErrorCode
    {
        Error_gatewayConnectionLost = -307600,
        UnableToConnectToServer = -307601,
        UnknownSession = -307602,
        SignalWatchTimeOut = -307603,
        SignalWatchTargetStopped = -307604,
        E_FILE_NOT_FOUND = -307605,
        LogFileAccessDenied = -307606,
        NIError_VeriStandClientAPI_ArrayLengthMismatch = -307607,
        NIError_VeriStandClientAPI_EventSupport = -307608,
        SequencePathMustBeZipPath = -307609,
        StimulusProfileSessionAlreadyDeployedError = -307610,
        StimulusProfileSessionNotDeployedError = -307611,
    }

    /// <summary>
    /// Errors the client API detects itself before it calls the gateway.
    /// </summary>
    public enum ClientErrors
    {
        kPathNotFound = -307650,
        kFileTransferFailed = -307651,
        kSystemNotDeployed = -307652,
        kUnsecurePassword = -307653,
    }

    internal static class ErrCode
    {
        /// <summary>
        /// The code of an exception: a VeriStandException's own code, otherwise its HRESULT.
        /// </summary>
        public static uint CvtExcepToErrCode(Exception ex)
        {
            return ex is VeriStandException ? ((VeriStandException)ex).Code : unchecked((uint)ex.HResult);
        }
    }

    /// <summary>
    /// An exception that carries a VeriStand error code.
    /// </summary>
    public class VeriStandException : Exception
    {
        public VeriStandException(ErrorCode code, string message, Exception innerException)
            : base(message, innerException)
        {
            Code = unchecked((uint)code);
        }

        public VeriStandException(Error error)
            : base(error.Message)
        {
            Code = error.Code;
        }

        public uint Code { get; private set; }
    }

    /// <summary>
    /// Thrown when the client API reaches a state it does not expect.
    /// </summary>
    public class UnexpectedErrorException : Exception
    {
        public UnexpectedErrorException()
            : base("An unexpected error occurred in the VeriStand client API.")
        {
        }
    }
}
