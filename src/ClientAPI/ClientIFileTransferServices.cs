/*
 * Moves whole files between this client and the file server over a streamed service channel,
 * checking each transfer with an MD5 checksum. The public UploadFile and DownloadFile overloads
 * that take paths do the local file and hashing work, then call the overloads that take messages,
 * which in turn call the proxy through the private Internal methods. Each proxy call first makes
 * the connection; any failure disposes the channel and rethrows. An EndpointNotFoundException then
 * gets exactly one retry after the channel is re-initialized. The path-based methods report every
 * failure as an Error instead of throwing.
 */
namespace NationalInstruments.VeriStand.ClientAPI
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Globalization;
    using System.Resources;
    using System.ServiceModel;
    using NationalInstruments.VeriStand.Contracts;

    /// <summary>
    /// This is WCF client wrapper to communicate with FileTransferServer
    /// </summary>
    internal class ClientIFileTransferServices : ClientStreamWCF<IFileTransferServices>, IFileTransferServices, IClientServer
    {
        /// <summary>
        /// Initializes the service channel for communicating with server.
        /// </summary>
        public void InitializeServer(string address)
        {
            InitializeChannel("IFileTransferServer", address, ServerServiceLocation.VeriStandServer);
        }

        #region Client to server functions

        /// <summary>
        /// A second EndpointNotFoundException, or any other exception, propagates to the caller.
        /// </summary>
        public FileReceivedInfo UploadFile(FileTransferMessage message)
        {
            try
            {
                return UploadFileInternal(message);
            }
            catch (EndpointNotFoundException)
            {
                ReInitializeChannel();
                return UploadFileInternal(message);
            }
        }

        private FileReceivedInfo UploadFileInternal(FileTransferMessage message)
        {
            try
            {
                MakeConnection();
                return Proxy.UploadFile(message);
            }
            catch (Exception)
            {
                // The channel is disposed before rethrowing, so the retry in UploadFile has to
                // re-initialize it before the next attempt.
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Same single-retry scheme as the message-based UploadFile.
        /// </summary>
        public FileTransferMessage DownloadFile(FileSendInfo request)
        {
            try
            {
                return DownloadFileInternal(request);
            }
            catch (EndpointNotFoundException)
            {
                ReInitializeChannel();
                return DownloadFileInternal(request);
            }
        }

        private FileTransferMessage DownloadFileInternal(FileSendInfo request)
        {
            try
            {
                MakeConnection();
                return Proxy.DownloadFile(request);
            }
            catch (Exception)
            {
                // The channel is disposed before rethrowing, so the retry in DownloadFile has to
                // re-initialize it before the next attempt.
                DisposeChannel();
                throw;
            }
        }
        #endregion Client to server functions

        #region Public functions

        /// <summary>
        /// This method uploads the file present in the client machine at the provided path to the file server 
        /// </summary>
        public Error UploadFile(string filePath, string fileName = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(filePath))
                {
                    // A path that is set but names no existing file falls through to the
                    // kPathNotFound error below.
                    if (File.Exists(filePath))
                    {
                        using (MD5 md5 = MD5.Create())
                        {
                            using (FileTransferMessage fileMsg = new FileTransferMessage())
                            {
                                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                                {
                                    // Hashing reads the stream to its end, and md5.Hash is only
                                    // filled after this pass.
                                    md5.ComputeHash(stream);
                                    // Rewinds to the first byte; without this the stream handed to
                                    // the upload would already be at its end and would send no
                                    // data.
                                    stream.Seek(0, SeekOrigin.Begin);
                                    fileMsg.FileData = stream;
                                    // With no fileName given, the local name is used, so
                                    // "C:\logs\run.txt" is sent as "run.txt".
                                    fileMsg.FileInfo = new FileTransferInfo()
                                    {
                                        FileName = fileName ?? Path.GetFileName(filePath),
                                        Checksum = md5.Hash
                                    };
                                    // The call returns only after the upload has finished, and
                                    // only then do the using blocks dispose the stream and the
                                    // message.
                                    return UploadFile(fileMsg).Error;
                                }
                            }
                        }
                    }
                    return new Error(ClientErrors.kPathNotFound, filePath);
                }
                return Error.NoError;
            }
            catch (Exception e)
            {
                // Any exception, including one from the proxy after its retry, becomes
                // kFileTransferFailed carrying the exception message.
                return new Error(ClientErrors.kFileTransferFailed, e.Message);
            }
            
        }

        /// <summary>
        /// This method downloads the file present at the provided path in the file server to the client machine's directory 
        /// </summary>
        public Error DownloadFile(string filePath, string targetDir)
        {
            const int chunkSize = 83968; // 1024 * 82 ( 82 KB)
            try
            {

                if (!string.IsNullOrEmpty(filePath))
                {
                    if (!Directory.Exists(targetDir))
                    {
                        // A missing target directory is created, including any missing parent
                        // directories.
                        Directory.CreateDirectory(targetDir);
                    }

                    // Only the file name of the server path is kept, so "C:\data\a.tdms" with
                    // targetDir "D:\out" is written to "D:\out\a.tdms".
                    string targetFilePath = Path.Combine(targetDir, Path.GetFileName(filePath));
                    using (MD5 md5 = MD5.Create())
                    {
                        // FileMode.Create creates or truncates the local file before the request
                        // is sent.
                        using (var stream = new FileStream(targetFilePath, FileMode.Create, FileAccess.Write))
                        {
                            byte[] buffer = new byte[chunkSize];
                            int read;

                            FileTransferMessage fileMsg = DownloadFile(new FileSendInfo {FilePath = filePath});

                            if (fileMsg == null)
                            {
                                return new Error(
                                    ClientErrors.kFileTransferFailed,
                                    string.Format(CultureInfo.CurrentCulture,
                                        "Could not retrieve data from specified file {0}", filePath));
                            }

                            using (fileMsg)
                            {
                                // Copies the server stream in chunkSize pieces and feeds each
                                // piece into the hash as it is written.
                                while ((read = fileMsg.FileData.Read(buffer, 0, chunkSize)) > 0)
                                {
                                    md5.TransformBlock(buffer, 0, read, null, 0);
                                    stream.Write(buffer, 0, read);
                                }
                                // A zero-length final block finishes the incremental hash;
                                // md5.Hash is not available until this call.
                                md5.TransformFinalBlock(buffer, 0, 0);

                                //Validating the checksum sent in the FileTransferInfo structure
                                if (!fileMsg.FileInfo.Checksum.SequenceEqual(md5.Hash))
                                {
                                    // On a mismatch the local file has already been written, but
                                    // the call still reports failure.
                                    return new Error(ClientErrors.kFileTransferFailed, "File checksum does not match");
                                }
                            }
                        }
                    }
                    return Error.NoError;
                }
                // A null or empty server path is reported as kPathNotFound.
                return new Error(ClientErrors.kPathNotFound, filePath);
            }
            catch (Exception e)
            {
                return new Error(ClientErrors.kFileTransferFailed, e.Message);
            }
        }

        #endregion Public functions
    }
}
