using System.Web;
using System.Runtime.Serialization;

namespace MinoTia.Security.Authorization.PolicyAdministrationPoint
{
	/// <summary>
	/// Encapsulates all details save the associations for a task.
	/// </summary>
	[DataContract]
	public class Task : DefinitionBase
	{
		#region Constructors
		public Task()
		{
		}

		/// <summary>
		/// All state lives in the base definition; this type adds no fields.
		/// </summary>
		public Task(string id, string name, string description) : base(id, name, description)
		{
		}
		#endregion
	}
}
