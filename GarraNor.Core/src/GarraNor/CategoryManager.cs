/*
 * Keeps a list of named categories in a SQL Server Compact database file whose path is the store
 * name plus ".sdf". The constructor creates that file if it is absent and opens one connection
 * that the object keeps. It then creates the CATEGORY table when the schema query finds none, so
 * each public method can run its command straight away. Insert, delete, rename and list each run a
 * parameterised command against that table, and ids come from an identity column starting at 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.Common;
using System.Data.SqlServerCe;

namespace GarraNor
{
    public class CategoryManager
    {
        /// <summary>
        /// Built once in the constructor and reassigned to the connection again in openDB.
        /// </summary>
        string connstring;
        string m_sCurStoreName;
        string Ext;

        /// <summary>
        /// Opened in the constructor and not closed by any method here; every command uses it, so
        /// all calls depend on the constructor having finished.
        /// </summary>
        protected SqlCeConnection localMetadataConnection;

        public CategoryManager(string storeName)
        {
            m_sCurStoreName = storeName;

            Ext = ".sdf";
            connstring = string.Format("Data Source={0}{1};Persist Security Info=False;", m_sCurStoreName, Ext);

            localMetadataConnection = new SqlCeConnection();

            localMetadataConnection.ConnectionString = connstring;
            // Checks the same name-plus-extension used as the Data Source, e.g. store "cat" gives
            // "cat.sdf" for both the check and the connection.
            if (File.Exists(m_sCurStoreName + Ext) == false)
            {
                SqlCeEngine sqlCeEng = new SqlCeEngine(connstring);
                sqlCeEng.CreateDatabase();
            }
            
            openDB();
            // Must follow openDB, because the schema query runs on the open connection.
            if (!isTableExisted())
            {
                InitCategoryTable();
            }
        }
        private void openDB()
        {
            try
            {
                localMetadataConnection.ConnectionString = connstring;
                localMetadataConnection.Open();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private bool isTableExisted()
        {
            SqlCeCommand cmd = new SqlCeCommand();
            // Yields 1 when a table named CATEGORY exists and 0 otherwise, so a count above zero
            // means the table is already there.
            cmd.CommandText = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'CATEGORY'";
            cmd.Connection = localMetadataConnection;
            object obj = cmd.ExecuteScalar();
            if (obj != null && Convert.ToInt32(obj) > 0) return true;
            return false;
        }
        private void InitCategoryTable()
        {
            // Only reopens when closed; when called from the constructor the connection is already
            // open.
            if (localMetadataConnection.State == System.Data.ConnectionState.Closed)
                localMetadataConnection.Open();

            SqlCeCommand createCmd = new SqlCeCommand();
            // IDENTITY(0,1) makes the first row's id 0, then 1, 2 and so on, and the column allows
            // at most 25 characters per name.
            createCmd.CommandText = "CREATE TABLE CATEGORY "
                                        + " (id INT IDENTITY(0,1) PRIMARY KEY NOT NULL,"
                                        + "name NVARCHAR(25) NOT NULL)";
            createCmd.Connection = localMetadataConnection;
            try
            {
                createCmd.ExecuteNonQuery();
            }
            catch (Exception excep)
            {
                throw excep;
            }
        }

        /// <param name="categoryName">nvarchar[max 25]</param>
        public void InsertCategory(string categoryName)
        {
            const string cmdFindName = "SELECT name FROM CATEGORY WHERE name = " + "@name";
            SqlCeCommand cmd1 = new SqlCeCommand();
            cmd1.CommandText = cmdFindName;
            cmd1.Parameters.Add("@name", categoryName);
            cmd1.Connection = localMetadataConnection;
            // ExecuteScalar gives null when no row has this name, so a non-null result means the
            // name is taken and the insert below is refused with an exception.
            object obj = cmd1.ExecuteScalar();

            if (obj != null)
                throw new Exception("既存カテゴリ名を設定してください");

            const string cmdInsert =
                "INSERT INTO CATEGORY (name) VALUES(@name)";

            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = cmdInsert;
            cmd.Parameters.Add("@name", categoryName);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// An id with no matching row deletes nothing and raises no error.
        /// </summary>
        public void DeleteCategory(int id)
        {
            const string cmdStr =
                "DELETE FROM CATEGORY WHERE id = @id";

            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = cmdStr;
            cmd.Parameters.Add("@id", id);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        public void RenameCategory(string newCategoryName, int id)
        {
            // A 26-character name is rejected before any database call; a null name throws at
            // Length.
            if (newCategoryName.Length > 25)
                throw new Exception("カテゴリ名は、２５文字以下でしてください");

            const string cmdStr =
                "UPDATE CATEGORY SET name = @newName WHERE id = @id";

            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = cmdStr;
            cmd.Parameters.Add("@newName", newCategoryName);
            cmd.Parameters.Add("@id", id);
            cmd.Connection = localMetadataConnection;
            cmd.ExecuteNonQuery();
        }

        public List<CategoryObject> GetCategoryObjects()
        {
            const string cmdStr =
                "SELECT id, name FROM CATEGORY";

            SqlCeCommand cmd = new SqlCeCommand();
            cmd.CommandText = cmdStr;
            cmd.Connection = localMetadataConnection;
            
            // Rows come back in no specified order; the casts below assume id is an int and name a
            // string, as the CREATE TABLE defines.
            SqlCeDataReader reader = cmd.ExecuteReader();

            List<CategoryObject> ret = new List<CategoryObject>();

            while (reader.Read())
            {
                // Index 0 is id and index 1 is name, matching the column order in the SELECT.
                CategoryObject obj = new CategoryObject((int)reader[0], (string)reader[1]);
                ret.Add(obj);
            }

            return ret;
        }
    }
}
