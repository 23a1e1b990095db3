using System;
using System.Runtime.Serialization;

namespace MinoTia.Security.Authorization.PolicyAdministrationPoint
{
    /// <summary>
    /// summary a role and an operation or task it is granted on a resource.
    /// </summary>
    [DataContract]
    public class Role_Operation
    {
        private Guid _RoleId;
        private Guid _OperationId;

        [DataMember]
        public Guid RoleId
        {
            get { return this._RoleId; }
            set { this._RoleId = value; }
        }

        [DataMember]
        public Guid OperationId
        {
            get { return this._OperationId; }
            set { this._OperationId = value; }
        }

        /// <summary>
        /// Initialing Role_Operation
        /// </summary>
        public Role_Operation(Guid roleId, Guid operationId)
        {
            this._RoleId = roleId;
            this._OperationId = operationId;
        }
    }
}
