/*
 * Serializable saved credentials for one plugin, keyed by the plugin's Guid; DontMentionAddress
 * starts as false.
 */
namespace FilePreparation
{
    using System;

    [Serializable]
    public class LoginInfo
    {
        public Guid Plugin { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string Address { get; set; }

        public bool DontMentionAddress { get; set; }

        public LoginInfo()
        {
            this.DontMentionAddress = false;
        }

        /// <summary>
        /// Equality and hashing use only Plugin, so two entries for the same plugin with different
        /// user names or passwords are equal and hash alike. Equals(object) returns false for null
        /// or for any object that is not a LoginInfo.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Plugin.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            LoginInfo other = obj as LoginInfo;
            return other != null && this.Equals(other);
        }

        protected bool Equals(LoginInfo other)
        {
            return this.Plugin.Equals(other.Plugin);
        }
    }
}
