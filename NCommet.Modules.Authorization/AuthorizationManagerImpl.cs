using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using NCommet.Core;
using NCommet.Core.Agents;
using NCommet.Core.Services;
using System.Data.SqlClient;
using System.Configuration;
using System.Data;


namespace NCommet.Modules.Authorization
{
    public class AuthorizationManagerImpl : AuthorizationManagerBase
    {
        public AuthorizationManagerImpl()
        {
            EventSink.Instance.ItemDeleted += new ItemHandler(Instance_ItemDeleted);
        }

        // the item has been deleted. We delete anything that is stored about this item and its children
        protected virtual void Instance_ItemDeleted(object sender, ItemEventArgs e)
        {
            Db_DeleteItem(e.Item);
        }

        ///////////////////////// DB layer - the only layer with DB access

        /// <summary>
        /// Returns true if this item has an access level set 
        /// </summary>
        /// <param name="item"></param>
        /// <param name="role"></param>
        /// <returns></returns>
        public override bool IsAccessLevelSet(Item item, string role)
        {
            return Db_AccessLevelExists(item, role);
        }

        /// <summary>
        /// Returns a usable AccessLevel for a given role 
        /// </summary>
        /// <param name="item"></param>
        /// <param name="role"></param>
        /// <returns></returns>
        public override AccessLevel GetAccessLevel(Item item, string role)
        {
            AccessLevel accessLevel = AccessLevel.none;

            if (item.Id <= 0)
            {
                // Virtual root, readonly
                return AccessLevel.all;
            }

            // traverse all ancestors, from top to bottom, and check if a record exists. 
            // the closest to this item takes precedence
            IList<Item> ancestors = HierarchyManager.GetAncestorPath(item, true);
            for (int i = ancestors.Count - 1; i >= 0; i--)
            {
                if (Db_TryGetAccessLevel(ancestors[i], role, out accessLevel))
                {
                    return accessLevel;
                }
            }

            // There is nothing
            return AccessLevel.none;
        }

        /// <summary>
        /// Sets an access level to a role.
        /// If none exists create a new else update existing.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="role"></param>
        /// <param name="accessLevel"></param>
        public override void SetAccessLevel(Item item, string role, AccessLevel accessLevel)
        {
            Db_SetAccessLevel(item, role, accessLevel);
        }

        /// <summary>
        /// Delete a particular access level (need to inherit it from the parent)
        /// </summary>
        /// <param name="item"></param>
        /// <param name="role"></param>
        public override void ResetAccessLevel(Item item, string role)
        {
            Db_DeleteAccessLevel(item, role);
        }

        /// <summary>
        /// Returns the list of all roles that have the given access level
        /// </summary>
        /// <param name="item"></param>
        /// <param name="accessLevelRequired"></param>
        /// <returns></returns>
        public override string[] RolesWithAccess(Item item, AccessLevel accessLevelRequired)
        {
            StringCollection retval = new StringCollection();
            StringCollection processed = new StringCollection();

            IList<Item> ancestors = HierarchyManager.GetAncestorPath(item, true);
            // traverse all ancestors, from top to bottom, and check if a record exists. 
            // the closest to this item takes precedence
            for (int i = ancestors.Count - 1; i >= 0; i--)
            {
                IDictionary<string, AccessLevel> accessLevels = Db_GetAllRoles(ancestors[i]);
				
				foreach (string key in accessLevels.Keys)
				{
                    // Add only of we didn't add a record already. 
                    if (!processed.Contains(key))
                    {
                        // Add checks the boolean if the number's ok
                        if ((accessLevels[key] & accessLevelRequired) == accessLevelRequired) retval.Add(key);
                        processed.Add(key);
                    }
				}
            }

            // copy the collected roles to the return value
            string[] roles = new string[retval.Count];
            retval.CopyTo(roles, 0);

            return roles;
        }

        /// <summary>
        /// Call it when roles are deleted from the DB.
        /// </summary>
        /// <param name="roles"></param>
        public override void RolesDeleted(string[] roles)
        {
            Db_DeleteRoles(roles);
        }



		#region Db commands

		/// <summary>
		/// Creates a connection using the config settings
		/// </summary>
		/// <returns></returns>
		SqlConnection GetConnection()
		{
            ConnectionStringSettings connstr;

			connstr = ConfigurationManager.ConnectionStrings["MySqlConnection"];
			if (connstr == null) throw new Exception("Connection not declared");
			if (String.IsNullOrEmpty(connstr.ConnectionString))
				throw new Exception("Empty connection string");

			return new SqlConnection(connstr.ConnectionString);
			
		}


		/// <summary>
		/// Returns true if the particular record exists
		/// </summary>
		/// <param name="item"></param>
		/// <param name="role"></param>
		/// <returns></returns>
		bool Db_AccessLevelExists(Item item, string role)
		{
			using (SqlConnection conn = GetConnection())
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					if(String.IsNullOrEmpty(role))
					{
						cmd.CommandText = "SELECT count(*) FROM ItemRole WHERE ItemID=@itemID AND RoleName=''";
						cmd.Parameters.Add("itemID", SqlDbType.Int).Value = item.Id;
					}
					else
					{
						cmd.CommandText = "SELECT count(*) FROM ItemRole WHERE ItemID=@itemID AND RoleName=@roleName";
						cmd.Parameters.Add("itemID", SqlDbType.Int).Value = item.Id;
						cmd.Parameters.Add("roleName", SqlDbType.NVarChar, 255).Value = role;
					}

					return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
				}
            }
        }

        /// <summary>
        /// Returns the access level for a given item/role. If none exists, return 'none'
        /// </summary>
        /// <param name="item"></param>
        /// <param name="role"></param>
        /// <returns></returns>
		AccessLevel Db_GetAccessLevel(Item item, string role)
		{
			AccessLevel retval = AccessLevel.none;
			using (SqlConnection conn = GetConnection())
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					if(String.IsNullOrEmpty(role))
					{
						cmd.CommandText = "SELECT AccessLevel FROM ItemRole WHERE ItemID=@itemID AND RoleName=''";
						cmd.Parameters.Add("itemID", SqlDbType.Int).Value = item.Id;
					}
					else
					{
						cmd.CommandText = "SELECT AccessLevel FROM ItemRole WHERE ItemID=@itemID AND RoleName=@roleName";
						cmd.Parameters.Add("itemID", SqlDbType.Int).Value = item.Id;
						cmd.Parameters.Add("roleName", SqlDbType.NVarChar, 255).Value = role;
					}

					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						if (reader.Read()) retval = (AccessLevel)reader.GetInt32(0);
					}
				}
            }
            return retval;
        }


		bool Db_TryGetAccessLevel(Item item, string role, out AccessLevel result)
		{
			result = AccessLevel.none;
			using (SqlConnection conn = GetConnection())
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					if(String.IsNullOrEmpty(role))
					{
						cmd.CommandText = "SELECT AccessLevel FROM ItemRole WHERE ItemID=@itemID AND RoleName=''";
						cmd.Parameters.Add("itemID", SqlDbType.Int).Value = item.Id;
					}
					else
					{
						cmd.CommandText = "SELECT AccessLevel FROM ItemRole WHERE ItemID=@itemID AND RoleName=@roleName";
						cmd.Parameters.Add("itemID", SqlDbType.Int).Value = item.Id;
						cmd.Parameters.Add("roleName", SqlDbType.NVarChar, 255).Value = role;
					}

					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						if (reader.Read())
						{
							result = (AccessLevel)reader.GetInt32(0);
							return true;
						}
						else
						{
							return false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Create/update a record
		/// </summary>
		/// <param name="item"></param>
		/// <param name="role"></param>
		/// <param name="accessLevel"></param>
		void Db_SetAccessLevel(Item item, string role, AccessLevel accessLevel)
		{
			using (SqlConnection conn = GetConnection())
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					if (Db_AccessLevelExists(item, role))
                    {
                        cmd.CommandText = "UPDATE ItemRole SET AccessLevel=@accessLevel WHERE ItemID=@itemID AND RoleName=@roleName";
                    }
                    else
                    {
                        cmd.CommandText = "INSERT INTO ItemRole (ItemID, RoleName, AccessLevel) VALUES (@itemID, @roleName, @accessLevel)";
                    }
                    cmd.Parameters.Add("itemID", SqlDbType.Int).Value = item.Id;
                    cmd.Parameters.Add("roleName", SqlDbType.NVarChar, 255).Value = role ?? "";
                    cmd.Parameters.Add("accessLevel", SqlDbType.Int).Value = (int)accessLevel;
                    cmd.ExecuteNonQuery();
				}
            }

        }

        /// <summary>
        /// Deletes the accesslevel record
        /// </summary>
        /// <param name="item"></param>
        /// <param name="role"></param>
        void Db_DeleteAccessLevel(Item item, string role)
        {
            using (SqlConnection conn = GetConnection())
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = "DELETE FROM ItemRole WHERE ItemID=@itemID AND RoleName=@roleName";
					cmd.Parameters.Add("itemID", SqlDbType.Int).Value = item.Id;
					cmd.Parameters.Add("roleName", SqlDbType.NVarChar, 255).Value = role ?? "";
					
                    cmd.ExecuteNonQuery();
				}
			}
        }


        /// <summary>
        /// Returns all roles associated with a particular item
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        IDictionary<string, AccessLevel> Db_GetAllRoles(Item item)
		{
			Dictionary<string, AccessLevel> retval = new Dictionary<string, AccessLevel>();

			using (SqlConnection conn = GetConnection())
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = "SELECT RoleName, AccessLevel FROM ItemRole WHERE ItemID=@itemID";
					cmd.Parameters.Add("itemID", SqlDbType.Int).Value = item.Id;

					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							retval.Add(reader["RoleName"].ToString(), (AccessLevel)Convert.ToInt32(reader["AccessLevel"]));
						}
					}
				}
			}

			return retval;
		}


        /// <summary>
        /// Deletes all records associated with the given roles
        /// </summary>
        /// <param name="roles"></param>
        void Db_DeleteRoles(string[] roles)
        {
            if (roles == null || roles.Length == 0) return;

            using (SqlConnection conn = GetConnection())
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
                    string sql = "DELETE FROM ItemRole WHERE RoleName IN (";
                    for (int i = 0; i < roles.Length; i++)
                    {
                        sql += "@p" + i;
                        if (i < roles.Length - 1) sql += ", ";
                        else sql += ")"; 
                    }
					cmd.CommandText = sql;

                    for (int i = 0; i < roles.Length; i++)
                    {
                        cmd.Parameters.Add("p" + i, SqlDbType.NVarChar, 255).Value = roles[i];
                    }
					
                    cmd.ExecuteNonQuery();
				}
			}
        }


        /// <summary>
        /// Delete all access level records associated with a certain item
        /// </summary>
        /// <param name="item"></param>
        void Db_DeleteItem(Item item)
        {
            using (SqlConnection conn = GetConnection())
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
                    cmd.CommandText = "DELETE FROM ItemRole WHERE ItemID=@itemID";
                    cmd.Parameters.Add("itemID", SqlDbType.Int).Value = item.Id;
					
                    cmd.ExecuteNonQuery();
				}
			}
        }


		#endregion
    }
}
