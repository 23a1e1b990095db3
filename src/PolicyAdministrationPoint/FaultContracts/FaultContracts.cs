using System;
using System.Runtime.Serialization;

namespace MinoTia.Security.Authorization.FaultContracts
{
    /// <summary>
    /// Fault detail: the network path of the account's machine or domain is invalid.
    /// </summary>
    [DataContract]
    public class NetworkPathNotFoundException
    {
    }

    /// <summary>
    /// Fault detail: the account could not be found.
    /// </summary>
    [DataContract]
    public class GroupNameNotFoundException
    {
    }

    /// <summary>
    /// Fault detail: the old password is incorrect.
    /// </summary>
    [DataContract]
    public class IncorrectPasswordException
    {
    }

    /// <summary>
    /// Fault detail: the new password does not meet the password policy.
    /// </summary>
    [DataContract]
    public class PasswordPolicyException
    {
    }

    /// <summary>
    /// Fault detail: the account is not allowed to change its password.
    /// </summary>
    [DataContract]
    public class UserCannotChangePasswordException
    {
    }

    /// <summary>
    /// Fault detail: any other failure, with its message where one is known.
    /// </summary>
    [DataContract]
    public class UnknownErrorException
    {
        private String _Message;

        [DataMember]
        public String Message
        {
            get { return this._Message; }
            set { this._Message = value; }
        }

        public UnknownErrorException()
        {
        }

        public UnknownErrorException(string message)
        {
            this._Message = message;
        }
    }
}
