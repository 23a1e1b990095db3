namespace MinoTia.Security.Authorization.PolicyAdministrationPoint
{
    /// <summary>
    /// summary Operation and its properties.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class Operation: DefinitionBase
    {
          /// <summary>
        /// Initialing Operation
        /// </summary>
        public Operation()
        {
        }

        /// <summary>
        /// Initialing Operation
        /// </summary>
        public Operation(string id, string name, string description):base(id, name, description)
        {
        }
    }
}
