/*
 * Runs one SQL batch that maps a login to its database user, walks that user's role memberships
 * recursively, and pairs each role found with extended properties defined on database users. A
 * SqlDataAdapter fills the results into a DataSet that is returned. On any exception the method
 * logs it, with the password masked in the connection string, and returns null instead.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace UserExtendedProperties
{
    public static class UserExtendedProperties
    {
        /// <summary>
        /// This funtion will get User ExtendedProperties
        /// </summary>
        /// <returns>DataSet</returns>
        public static DataSet GetUserExtendedProperties(string UserName, string ConnectionString)
        {
            // Any exception from opening the connection, running the batch or filling lands in the
            // catch, so callers receive null rather than an exception.
            try
            {
                using SqlConnection objCon = new SqlConnection();
                objCon.ConnectionString = ConnectionString;
                objCon.Open();
                string query = "";
                query = query + " DECLARE @USERNAME VARCHAR(100)";
                // Resolves the login to the database user by matching sid; with no match @USERNAME
                // is NULL, the anchor finds nothing and the result is empty.
                query = query + " SET @USERNAME = (SELECT su.Name FROM MASTER..syslogins sl join sysusers su ON sl.sid = su.sid AND sl.name = @LoginName);";
                // Anchor rows are roles the user directly belongs to; the recursive part adds
                // roles whose member is an already found role, so a user in role A, itself in role
                // B, yields A and B.
                query = query + " WITH TEMP( member_principal_id,role_principal_id, name) AS ( SELECT RM.member_principal_id,RM.role_principal_id, P.NAME ";
                query = query + " FROM sys.database_role_members RM JOIN sys.database_principals P ON P.principal_id = RM.role_principal_id WHERE P.[type] = 'R' ";
                query = query + " AND RM.member_principal_id= (SELECT principal_id FROM sys.database_principals P  WHERE name = @USERNAME AND [type] = 'S') ";
                query = query + " UNION ALL SELECT RM.member_principal_id,RM.role_principal_id, P.name FROM sys.database_role_members RM ";
                query = query + " JOIN sys.database_principals P ON P.principal_id = RM.role_principal_id JOIN temp ON temp.role_principal_id=RM.member_principal_id) ";
                // DISTINCT collapses roles reached through more than one path.
                query = query + " SELECT DISTINCT(Name) ,[Role] = 'R' INTO #TEMP_USER FROM TEMP ";
                query = query + " SELECT * INTO #TEMP_EP FROM ::fn_listextendedproperty(null,'user',null,null,null,null,null) ";
                query = query + " SELECT [Name] = tu.name ,[RoleName] = te.objname ,[ExtendedPropertyName] = te.name  ,[ExtendedPropertyValue] = te.value ";
                // The left join keeps roles without properties, with null property columns; CAST
                // to VARCHAR without a length compares only the first 30 characters.
                query = query + " FROM #TEMP_USER tu LEFT JOIN #TEMP_EP te ON ((CAST(tu.Name AS VARCHAR) = CAST(te.objname AS VARCHAR) ";
                query = query + " collate SQL_Latin1_General_CP1_CI_AS) OR (CAST(te.objname AS VARCHAR) = CAST(@LoginName AS VARCHAR))) ";
                query = query + " DROP TABLE #TEMP_USER DROP TABLE #TEMP_EP ";

                SqlCommand command = new SqlCommand(query, objCon);
                command.CommandTimeout = 05;
                command.CommandType = System.Data.CommandType.Text;
                // A null user name is sent as an empty string, so the parameter always carries a
                // value.
                command.Parameters.AddWithValue("@LoginName", UserName ?? string.Empty);
                DataSet custSet = new DataSet();
                SqlDataAdapter adapter = new SqlDataAdapter(command);
                adapter.Fill(custSet);
                adapter.Dispose();
                objCon.Close();
                return custSet;
            }
            catch (Exception ex)
            {
                // Captures everything after "Password=" up to the next semicolon, allowing spaces
                // around the equals sign.
                string sPattern = @"Password(\s)*=(\s)*(?<Password>([^;]*))";
                RegexOptions options = RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.Compiled;
                Regex expr = new System.Text.RegularExpressions.Regex(sPattern, options);
                if (expr.Match(ConnectionString.ToString()).Success)
                {
                    ConnectionString = expr.Replace(ConnectionString.ToString(), "Password=*********");
                }
                LogHelper.Log.Error("GetUserExtendedProperties failed. ConnectionString: " + ConnectionString, ex);
                return null;
            }
        }
    }
}
