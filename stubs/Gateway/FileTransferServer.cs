// Part of the stand-in for the VeriStand Gateway: its file transfer server ("IFileTransferServer"). Uploaded files
// are kept in one folder of the stand-in, under the name they were sent with; downloads read any path it is given.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.Gateway
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class FileTransferServer : IFileTransferServices
    {
        public static readonly string UploadFolder = Path.Combine(Path.GetTempPath(), "VeriStand Gateway uploads");

        public FileReceivedInfo UploadFile(FileTransferMessage message)
        {
            Directory.CreateDirectory(UploadFolder);
            string path = Path.Combine(UploadFolder, Path.GetFileName(message.FileInfo.FileName));
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                message.FileData.CopyTo(file);
            }
            bool intact = message.FileInfo.Checksum == null || message.FileInfo.Checksum.SequenceEqual(Checksum(path));
            return new FileReceivedInfo { Error = intact ? Error.NoError : new Error(ClientErrors.kFileTransferFailed, "File checksum does not match") };
        }

        public FileTransferMessage DownloadFile(FileSendInfo request)
        {
            return new FileTransferMessage
            {
                FileInfo = new FileTransferInfo { FileName = Path.GetFileName(request.FilePath), Checksum = Checksum(request.FilePath) },
                FileData = new MemoryStream(File.ReadAllBytes(request.FilePath)),
            };
        }

        private static byte[] Checksum(string path)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(File.ReadAllBytes(path));
            }
        }
    }
}
