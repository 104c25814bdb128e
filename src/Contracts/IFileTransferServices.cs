using System;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// The gateway's file transfer server: files go up to it and come down from it as streams with their MD5 checksum.
    /// </summary>
    [ServiceContract]
    public interface IFileTransferServices
    {
        [OperationContract]
        FileReceivedInfo UploadFile(FileTransferMessage message);

        [OperationContract]
        FileTransferMessage DownloadFile(FileSendInfo request);
    }

    /// <summary>
    /// A file's name and MD5 checksum.
    /// </summary>
    [DataContract]
    public class FileTransferInfo
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public byte[] Checksum { get; set; }
    }

    /// <summary>
    /// A file on its way: its data as the body, what it is as a header.
    /// </summary>
    [MessageContract]
    public class FileTransferMessage : IDisposable
    {
        [MessageHeader]
        public FileTransferInfo FileInfo { get; set; }

        [MessageBodyMember]
        public Stream FileData { get; set; }

        public void Dispose()
        {
            FileData?.Dispose();
            FileData = null;
        }
    }

    /// <summary>
    /// The answer to an upload.
    /// </summary>
    [MessageContract]
    public class FileReceivedInfo
    {
        [MessageBodyMember]
        public Error Error { get; set; }
    }

    /// <summary>
    /// Which file to download: its path on the gateway.
    /// </summary>
    [MessageContract]
    public class FileSendInfo
    {
        [MessageBodyMember]
        public string FilePath { get; set; }
    }
}
