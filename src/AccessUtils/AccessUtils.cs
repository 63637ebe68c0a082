/*
 * Builds the empty DataTables in which users, their fingerprints and attendance records are handed
 * over, one schema per method. Each call returns a new table, so every caller fills its own copy.
 * The Fingers, Faces and Palms cells of a user row each hold a whole nested table.
 */
using System;
using System.Data;

namespace AccessUtils
{
    /// <summary>
    /// The tables in which the device connectors hand users, fingerprints and records to the program.
    /// </summary>
    public static class AccessUtils
    {
        /// <summary>
        /// EnrollNumber is UInt32, so a negative number cannot be stored in it. Password and
        /// RFIDCardNumber are kept as text.
        /// </summary>
        public static DataTable GenerateUserInformationTable()
        {
            DataTable dataTable = new DataTable("Users");
            dataTable.Columns.Add("EnrollNumber", typeof(UInt32));
            dataTable.Columns.Add("Name", typeof(string));
            dataTable.Columns.Add("Password", typeof(string));
            dataTable.Columns.Add("Privilege", typeof(int));
            dataTable.Columns.Add("Enabled", typeof(bool));
            dataTable.Columns.Add("RFIDCardNumber", typeof(string));
            dataTable.Columns.Add("Fingers", typeof(DataTable));
            dataTable.Columns.Add("HasAccess", typeof(bool));
            dataTable.Columns.Add("CardCustomID", typeof(int));
            dataTable.Columns.Add("Faces", typeof(DataTable));
            dataTable.Columns.Add("Palms", typeof(DataTable));
            return dataTable;
        }

        public static DataTable GenerateFingerTable()
        {
            DataTable dataTable = new DataTable("Fingers");
            dataTable.Columns.Add("FingerIndex", typeof(int));
            dataTable.Columns.Add("Template", typeof(string));
            dataTable.Columns.Add("TemplateSize", typeof(int));
            dataTable.Columns.Add("TemplateBytes", typeof(byte[]));
            return dataTable;
        }

        /// <summary>
        /// Uses the same table name, Fingers, as GenerateFingerTable, but keeps only the index and
        /// the text template, without the size or the raw bytes.
        /// </summary>
        public static DataTable GenerateFingerStrTable()
        {
            DataTable dataTable = new DataTable("Fingers");
            dataTable.Columns.Add("FingerIndex", typeof(int));
            dataTable.Columns.Add("Template", typeof(string));
            return dataTable;
        }

        /// <summary>
        /// EnrollNumber is a string here but UInt32 in the user table, so matching records to users
        /// needs a conversion.
        /// </summary>
        public static DataTable GenerateGeneralLogTable()
        {
            DataTable dataTable = new DataTable("Records");
            dataTable.Columns.Add("EnrollNumber", typeof(string));
            dataTable.Columns.Add("VerifyMode", typeof(int));
            dataTable.Columns.Add("InOutMode", typeof(int));
            dataTable.Columns.Add("WorkCode", typeof(int));
            dataTable.Columns.Add("DateTime", typeof(DateTime));
            dataTable.Columns.Add("CardNumber", typeof(string));
            dataTable.Columns.Add("TAKey", typeof(int));
            return dataTable;
        }
    }
}
