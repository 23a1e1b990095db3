/*
 * Declares the WCF service contract through which clients administer role-based authorization. It
 * covers roles, tasks and operations and how they are assigned to users and to each other,
 * permissions that link a resource and an action to a role, bulk permission edits, and lookups of
 * users, groups and domains. Every member is an OperationContract, so each one is a remote call
 * whose arguments and results must be serializable by WCF. The interface holds no state, so
 * anything shared between calls, such as the current domain, lives in the implementing service.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Data.Linq;
using MinoTia.Security.Authorization;
using MinoTia.Security.Authorization.FaultContracts;

namespace MinoTia.Security.Authorization.PolicyAdministrationPoint
{
	    /// <summary>
	    /// ServiceContract exposes this interface as a WCF endpoint; an implementation must supply
	    /// every member, and clients see exactly these members as remote calls.
	    /// </summary>
	    [ServiceContract]
	    public interface IAdministrativeFunctions
	    {
			#region Operation Functions
				#region Role Functions

				    [OperationContract]
				    String AddRole(String name, String description);

				    /// <summary>
				    /// Ids cross this contract as Strings here but as Guid in GetRoleUsers,
				    /// AssignRole, DeassignRole and the ExcludingId lookups, so a caller holding
				    /// one form must convert to the other.
				    /// </summary>
				    [OperationContract] 
				    String DeleteRole(String id);			

				    [OperationContract]
				    Boolean UpdateRole(String id, String name, String description);

				#endregion

				#region Task Functions

					[OperationContract]
					Boolean UpdateTask(String id, String name, String description);

				#endregion

				#region Operation Functions

					[OperationContract]
					Boolean UpdateOperation(String id, String name, String description);

				#endregion

				[OperationContract]
				Boolean IsChild(String id);

				[OperationContract]
				void AssignUser(String userId, String roleId);

				[OperationContract]
				void DeassignUser(String userId, String roleId);

				[OperationContract]
				void GrantPermission(String resourceId, String actionId, String roleId);

				[OperationContract]
				void RevokePermission(String resourceId, String actionId, String roleId);
		
			#endregion

			#region Definitional Functions

				[OperationContract]
				List<EntityType> GetEntityTypes();

				[OperationContract]
				List<Role> GetRoles(Boolean assignedOnly);

				[OperationContract]
				List<Role> GetUserDefinedRoles(Boolean assignedOnly);

				[OperationContract]
				List<Operation> GetOperations();

				[OperationContract]
				List<Task> GetTasks();

				[OperationContract]
				String AddOperation(String name, String description);

				[OperationContract] 
				void DeleteOperation(String id);

				[OperationContract]
				String AddTask(String name, String description);

				[OperationContract] 
				void DeleteTask(String id);

				[OperationContract] 
				void AssignOperations(List<String> operationIds, String taskId);

				[OperationContract] 
				void DeassignOperations(List<String> operationIds, String taskId);

				[OperationContract] 
				void AddActionEntityType(String entityTypeId, String actionId);

				[OperationContract] 
				void DeleteActionEntityType(String entityTypeId, String actionId);

				[OperationContract] 
				List<EntityType> GetActionEntityTypes(String actionId); 

				[OperationContract]
				List<DefinitionBase> GetTaskDefinition( String taskId );

				[OperationContract]
				List<DefinitionBase> GetRoleDefinition( String roleId );

				/// <summary>
				/// params only affects callers compiling directly against this interface; a WCF
				/// client proxy sends the role ids as an ordinary array.
				/// </summary>
				[OperationContract]
				List<DefinitionBase> GetRolesDefinitionIntersect(params String[] roleIds);

				[OperationContract]
				Role GetRoleByName(String name);

				[OperationContract]
				Role GetRoleByNameExcludingId(String name, Guid id);

				[OperationContract]
				Task GetTaskByName(String name);

				[OperationContract]
				Task GetTaskByNameExcludingId(String name, Guid id);

				[OperationContract]
				Operation GetOperationByName(String name);

				[OperationContract]
				Operation GetOperationByNameExcludingId(String name, Guid id);

				[OperationContract]
				List<DefinitionBase> GetPermissionsByResourceType(String resourceType);

				[OperationContract]
				List<Role> GetPolicy(String resourceId);

				/// <summary>
				/// All resource ids arrive in one String rather than a list, so the caller and the
				/// implementation must agree on how the ids are joined.
				/// </summary>
				[OperationContract]
				List<Role_Resource> GetBulkPolicies(String resourceIds);

				[OperationContract]
				List<User> GetRoleUsers(Guid roleId);

				/// <summary>
				/// Takes a whole User rather than an id, so the full object is serialized and sent
				/// on each call.
				/// </summary>
				[OperationContract]
				List<Role> GetUserRoles(User user);

				[OperationContract]
				void InsertResource(String resource, String resourceType);

				[OperationContract]
				void SyncronizeAllSubscribers(List<String> subscriptionIds);

				[OperationContract]
				List<PolicyAdministrationPoint.Subscription> GetSubscriptions();

				[OperationContract]
				void AssignRole(Guid roleId);

				[OperationContract]
				void DeassignRole(Guid roleId);

			#endregion

			#region Bulk Policy Functions

				[OperationContract]
				List<Role_Operation> GetConnectedRolesAndOperations(String resourceID);

				[OperationContract]
				void ClearPermissionsForResource(String resourceID);

				[OperationContract]
				void DeletePermissionForResourceAndOperation(String resourceID, String roleGUID, String actionGUID);

				/// <summary>
				/// Three separate lists are passed rather than one list of triples; nothing in the
				/// contract requires them to have equal lengths.
				/// </summary>
				[OperationContract]
				void DeletePermissionsForResourcesAndOperations(List<String> resourceIDs, List<String> roleGUIDs, List<String> actionGUIDs);

				[OperationContract]
				void InsertPermissionForResourceAndOperation(String resourceID, String roleGUID, String actionGUID);

				/// <summary>
				/// Mirrors DeletePermissionsForResourcesAndOperations and has the same three-list
				/// shape.
				/// </summary>
				[OperationContract]
				void InsertPermissionsForResourcesAndOperations(List<String> resourceIDs, List<String> roleGUIDs, List<String> actionGUIDs);

				#endregion

			[OperationContract]
		    String GetCurrentDomain();

			[OperationContract]
			void SetCurrentDomain(String newDomain);

			[OperationContract]
			List<String> GetAvailableDomains();

			[OperationContract]
			List<String> GetAvailableDomainsForUser(String userId);

			[OperationContract]
			List<String> GetAllUserRoles();

			[OperationContract]
			bool GetCallerIsSuperUser();

			[OperationContract]
			String GetUserGroupId(String userRoleName);

			[OperationContract]
			void RefreshCache();

			/// <summary>
			/// Each FaultContract lets the service send that exception type as a typed SOAP fault,
			/// which clients can catch as FaultException of that type; any other exception reaches
			/// the client only as a general fault.
			/// </summary>
			[OperationContract]
			[FaultContract( typeof ( NetworkPathNotFoundException ) )]
			[FaultContract( typeof ( GroupNameNotFoundException ) )]
			[FaultContract( typeof ( IncorrectPasswordException ) )]
			[FaultContract( typeof ( UnknownErrorException ) )]
			[FaultContract(typeof(PasswordPolicyException))]
			[FaultContract(typeof(UserCannotChangePasswordException))]
			void ChangeUserPassword(String domainname, String username, String oldpassword, String newpassword);

			/// <summary>
			/// Lookup here is by SID string, while GetUserByUserName below is by user name; both
			/// return the same UserGroup shape.
			/// </summary>
			[OperationContract]
			UserGroup GetUserBySid(String userSid);

			[OperationContract]
			UserGroup GetUserByUserName(String userName);

			[OperationContract]
			List<UserGroup> SearchUsers(String domain, String searchText);

			/// <summary>
			/// Both takes and returns UserGroup lists, so a client can pass in groups it got from
			/// SearchUsers or the lookups above.
			/// </summary>
			[OperationContract]
			List<UserGroup> GetUsersForGroups(List<UserGroup> groups);

			[OperationContract]
			List<String> GetDomains();
	    
	}
}
