using System;
using System.Runtime.Serialization;

namespace MinoTia.Security.Authorization.PolicyAdministrationPoint
{
    /// <summary>
    /// summary the id, name and description shared by roles, operations, tasks and entity types.
    /// </summary>
    /// <remarks>
    /// The known types let lists of DefinitionBase carry operations and tasks to the client.
    /// </remarks>
    [DataContract]
    [KnownType(typeof(Operation))]
    [KnownType(typeof(Task))]
    public class DefinitionBase
    {
        private String _Id;
        private String _Name;
        private String _Description;

        [DataMember]
        public String Id
        {
            get { return this._Id; }
            set { this._Id = value; }
        }

        [DataMember]
        public String Name
        {
            get { return this._Name; }
            set { this._Name = value; }
        }

        [DataMember]
        public String Description
        {
            get { return this._Description; }
            set { this._Description = value; }
        }

        /// <summary>
        /// Initialing DefinitionBase
        /// </summary>
        public DefinitionBase()
        {
        }

        /// <summary>
        /// Initialing DefinitionBase
        /// </summary>
        public DefinitionBase(string id, string name, string description)
        {
            this._Id = id;
            this._Name = name;
            this._Description = description;
        }
    }
}
