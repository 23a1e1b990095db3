namespace MinoTia.Security.Authorization.PolicyAdministrationPoint
{
    /// <summary>
    /// summary EntityType and its properties.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class EntityType: DefinitionBase
    {
        /// <summary>
        /// Initialing EntityType
        /// </summary>
        public EntityType()
        {
        }
        /// <summary>
        /// Initialing EntityType
        /// </summary>
        public EntityType(string id, string name, string description):base(id, name, description)
        {
        }
    }
}
