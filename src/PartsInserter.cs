/*
 * Replaces a SQL Server table with the parts from a downloaded XML document. Insert opens one
 * connection, drops the table if it exists, recreates it with a fixed schema, and inserts one row
 * per part element through parameterized commands. Any exception along the way is written to a
 * file in the temp folder and turned into a false result, so callers see only true or false.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;

namespace CalteLin
{
    [ComVisible(false)]
    public class PartsInserter
    {
        public bool Insert(string connectionString,
            string tableName,
            XmlDocument document)
        {
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    _DropTable(tableName, connection);
                    _CreateTable(tableName, connection);
                    return _Insert(tableName, connection, document);
                }
            }
            catch (Exception exc)
            {
                // WriteAllText overwrites the file, so only the latest failure is kept.
                File.WriteAllText(
                    Path.Combine(Path.GetTempPath(), "DalroNia.CalteLin.Error.txt"),
                    exc.ToString());

                return false;
            }
        }

        /// <summary>
        /// Brackets the name for SQL and doubles any closing bracket inside it; for example, a]b
        /// becomes [a]]b], and null becomes [].
        /// </summary>
        private static string _QuoteName(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        private void _CreateTable(string tableName, SqlConnection connection)
        {
            using (var cmd = connection.CreateCommand())
            {
                // Every column is nullable, which matches the DBNull values used for elements that
                // are missing or empty.
                cmd.CommandText = "CREATE TABLE dbo." + _QuoteName(tableName) + Environment.NewLine +
                                  "(PartId int NULL, Vendor nvarchar(124) NULL, ManPartNo nvarchar(50) NULL, PartNo nvarchar(50) NULL, " +
                                  "Price money NULL, [Desc] nvarchar(248) NULL, MSRP money NULL, Discontinue bit NULL, LastModified datetime NULL) " +
                                  "ON [PRIMARY]";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns false when there are no part elements and throws at the first row that fails;
        /// rows already inserted stay, since no transaction wraps them.
        /// </summary>
        private bool _Insert(string tableName, SqlConnection connection, XmlDocument document)
        {
            if (!document.HasChildNodes)
            {
                return false;
            }

            // Matches part elements at any depth, not only those directly under the root.
            var parts = document.GetElementsByTagName("part");
            if (parts.Count == 0)
            {
                return false;
            }

            // Each part gets its own command, so parameters from one row never carry into the
            // next.
            foreach (XmlNode part in parts)
            {
                using (var cmd = connection.CreateCommand())
                {
                    try
                    {
                        cmd.CommandText = "INSERT INTO " + _QuoteName(tableName) + "(PartId, vendor, manPartNo, partNo, price, [desc], msrp, discontinue, lastModified)" + Environment.NewLine +
                            "VALUES(@partId, @vendor, @manPartNo, @partNo, @price, @desc, @msrp, @discontinue, @lastModified)";
                        // PartId comes from the part's first attribute regardless of its name, and
                        // its text is passed as a string for the int column.
                        cmd.Parameters.AddWithValue("PartId", part.Attributes[0].Value);
                        // Text values are cut to the column widths from CREATE TABLE; for example,
                        // 130 characters of vendor text are stored as the first 124.
                        _AddChildParameter(cmd, "vendor", part, s => _TrimAndLimitLength(s, 124));
                        _AddChildParameter(cmd, "manPartNo", part, s => _TrimAndLimitLength(s, 50));
                        _AddChildParameter(cmd, "partNo", part, s => _TrimAndLimitLength(s, 50));
                        // Decimal.Parse reads the invariant format that XML uses, whatever the host's
                        // culture; it and Boolean.Parse throw on bad text, which ends the whole import.
                        _AddChildParameter(cmd, "price", part, s => Decimal.Parse(s, CultureInfo.InvariantCulture));
                        _AddChildParameter(cmd, "desc", part, s => _TrimAndLimitLength(s, 248));
                        _AddChildParameter(cmd, "msrp", part, s => Decimal.Parse(s, CultureInfo.InvariantCulture));
                        _AddChildParameter(cmd, "discontinue", part, s => Boolean.Parse(s));
                        // Local mode converts the XML timestamp to the host's local time before it
                        // goes into the datetime column.
                        _AddChildParameter(cmd, "lastModified", part, s => XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.Local));
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // Insert writes the exception to the error file and returns false.
                        throw;
                    }
                }
            }

            // Reached only after every part was inserted.
            return true;
        }

        private static string _TrimAndLimitLength(string text, int maxLength)
        {
            // Whitespace-only text becomes an empty string, so it is stored as empty rather than
            // NULL.
            var trimmed = text.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return string.Empty;
            }

            if (trimmed.Length > maxLength)
            {
                return trimmed.Substring(0, maxLength);
            }

            return trimmed;
        }

        private void _AddChildParameter<TParamValue>(
            SqlCommand cmd, string name,
            XmlNode node,
            Func<string, TParamValue> valueFunc)
        {
            // Compares each direct child's name to the parameter name with case-sensitive
            // equality, so the parameter names double as the expected XML element names.
            var child = node.ChildNodes.Cast<XmlNode>().FirstOrDefault(
                c => c.Name == name);
            // A missing element or one with empty text becomes NULL without calling the converter,
            // so the parsers only ever see non-empty text.
            var value = child == null || string.IsNullOrEmpty(child.InnerText)
                            ? DBNull.Value
                            : (object) valueFunc(child.InnerText);
            cmd.Parameters.AddWithValue(name, value);
        }

        private static void _DropTable(string tableName, SqlConnection connection)
        {
            using (var cmd = connection.CreateCommand())
            {
                // OBJECT_ID receives the qualified name as a parameter, while DROP TABLE needs the
                // name in the SQL text; type U limits the match to user tables.
                cmd.CommandText = "IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(@objectName) AND type in (N'U'))" + Environment.NewLine +
                                  "BEGIN" + Environment.NewLine +
                                  "DROP TABLE " + _QuoteName(tableName) + Environment.NewLine +
                                  "END";
                cmd.Parameters.AddWithValue("objectName", "[dbo]." + _QuoteName(tableName));
                cmd.ExecuteNonQuery();
            }
        }
    }
}
