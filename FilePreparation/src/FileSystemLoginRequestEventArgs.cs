using System;

namespace FilePreparation
{
    /// <summary>
    /// A list provider's request to sign in to a file system; the handler sets Succeded.
    /// </summary>
    public class FileSystemLoginRequestEventArgs : EventArgs
    {
        public FileSystemLoginRequestEventArgs(Guid fileSystemId, string address, string userName, string password)
        {
            FileSystemId = fileSystemId;
            Address = address;
            UserName = userName;
            Password = password;
        }

        public Guid FileSystemId { get; private set; }

        public string Address { get; private set; }

        public string UserName { get; private set; }

        public string Password { get; private set; }

        public bool Succeded { get; set; }
    }
}
