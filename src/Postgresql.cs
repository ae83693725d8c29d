/*
 * Turns the field list and one DataTable batch into PostgreSQL script text, appends it to a file,
 * and provides the message helpers the whole program logs through. InsertDataToFileSql optionally
 * emits a sequence and a CREATE TABLE built from GetTypeSizeDec, followed by one multi-row INSERT,
 * and SaveToFile appends the result. FileNameForMsg is shared static state: when it is set,
 * messages and prompts go to that file, otherwise to the console.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;

namespace DbfToFileSql
{
    class Postgresql
    {
        /// <summary>
        /// Null or empty means console mode; Program sets it once from the fifth argument.
        /// </summary>
        public static string FileNameForMsg { get; set; }

        /// <summary>
        /// Maps a one-letter DBF type to a PostgreSQL type name. 'N' becomes numeric when it has
        /// decimals or is wider than 9, otherwise integer, and unknown letters give "x".
        /// </summary>
        private static String GetFieldType(FieldDbfTuns field)
        {
            string sType;
            switch (field.Type)
            {
                case "C":
                    sType = "character";
                    break;
                case "M":
                    sType = "text";
                    break;
                case "N":
                    if (field.Dec > 0 || field.Size > 9)
                        sType = "numeric";
                    else
                    {
                        sType = "integer";
                    }
                    break;
                case "L":
                    sType = "boolean";
                    break;
                case "D":
                    sType = "date";
                    break;
                case "I":
                    sType = "integer";
                    break;
                case "T":
                    sType = "timestamp";
                    break;
                case "F":
                    sType = "double precision";
                    break;

                default:
                    sType = "x";
                    break;
            }
            return sType;
        }

        public static string GetTypeSizeDec(FieldDbfTuns field)
        {
            string sType = GetFieldType(field);

            // Only C, N with decimals and unknown letters get a size suffix: C width 20 gives
            // "character (20)", N 10 with 2 decimals gives "numeric (10,2)", and N 12 with 0
            // decimals gives plain "numeric".
            if ("DMLITF".Contains(field.Type) || (field.Type == "N" && field.Dec == 0)) return sType;

            sType += " (" + field.Size.ToString()
                + ((field.Type == "N" && field.Dec > 0) ? "," + field.Dec.ToString() : "") + ")";

            return sType;
        }

        /// <summary>
        /// Builds one script chunk and appends it to fileDest, returning SaveToFile's result. It is
        /// called once per batch, and only the first call is given createTable true.
        /// </summary>
        public static bool InsertDataToFileSql(
            string fileSource,
            string fileDest,
            string tableNameSql,
            DataTable dt,
            System.Collections.Generic.List<FieldDbfTuns> dbStruct,
            bool createTable,
            string username)
        {
            var strB = new StringBuilder();
            if (createTable)
            {
                strB.Append("CREATE SEQUENCE public." + tableNameSql + "_rec_id_seq \n");
                strB.Append("INCREMENT 1 \n");
                strB.Append("START 1 \n");
                strB.Append("MINVALUE 1 \n");
                strB.Append("MAXVALUE 9223372036854775807 \n");
                strB.Append("CACHE 1;\n\n");

                strB.Append("ALTER SEQUENCE public." + tableNameSql + "_rec_id_seq OWNER to " + username + ";\n\n");

                strB.Append("CREATE TABLE public." + tableNameSql + " ( \n");
                // rec_id takes its values from the sequence created above, so the INSERT lists
                // only the DBF columns.
                strB.Append("rec_id integer NOT NULL DEFAULT nextval('" + tableNameSql + "_rec_id_seq'::regclass),\n");

                foreach (FieldDbfTuns field in dbStruct)
                {
                    // Names are lower-cased and double-quoted so they keep their spelling as
                    // identifiers.
                    strB.Append(string.Format("{0} {1},\n", QuoteIdentifier(field.Name.ToLower()), GetTypeSizeDec(field)));
                }
                // Drops the last ",\n" so the column list closes cleanly; the same trimming is
                // used below for the trailing comma and the final "),\n".
                strB.Remove(strB.Length - 2, 2);
                strB.Append(");\n\n");

                strB.Append("ALTER TABLE public." + tableNameSql + " OWNER to " + username + ";\n\n");
            }

            if (dt.Rows.Count > 0)
            {
                // The column list comes from dt.Columns, while the values below follow dbStruct
                // and look each cell up by name; both leave out '0' fields.
                strB.Append("INSERT INTO public." + tableNameSql + " (");
                foreach (DataColumn col in dt.Columns)
                {
                    strB.Append(QuoteIdentifier(col.ColumnName.ToLower()) + ",");
                }
                strB.Remove(strB.Length - 1, 1);
                strB.Append(") VALUES\n");

                foreach (DataRow dataRow in dt.Rows)
                {
                    strB.Append("(");
                    for (int i = 0; i < dbStruct.Count; i++)
                    {
                        string printableStr = "NULL";
                        // DBNull cells print NULL. Text, memo, date and timestamp values are
                        // trimmed, single quotes are doubled and the result is wrapped in quotes,
                        // so it's becomes 'it''s'.
                        if (dataRow[dbStruct[i].Name] != DBNull.Value)
                        switch (dbStruct[i].Type)
                        {
                            case "C":
                            case "M":
                            case "D":
                            case "T":
                                printableStr = dataRow[dbStruct[i].Name].ToString().Trim();
                                printableStr = printableStr.Replace("'", "''");
                                printableStr = $"'{printableStr}'";
                                break;

                            case "L":
                                printableStr = (bool)dataRow[dbStruct[i].Name] ? "'t'" : "'f'";
                                break;

                            default:
                                // Numbers print through ToString, and any comma is turned into a
                                // dot, so 12,5 becomes 12.5.
                                printableStr = dataRow[dbStruct[i].Name].ToString().Trim().Replace(",", ".");
                                break;
                        }
                        strB.Append(printableStr);
                        strB.Append(",");
                    }
                    strB.Remove(strB.Length - 1, 1);
                    strB.Append("),\n");
                }
                strB.Remove(strB.Length - 2, 2);
                strB.Append(";\n\n");
            }

            var sText = strB.ToString();
            return SaveToFile(fileDest, sText);
        }

        private static string QuoteIdentifier(string name)
        {
            // Doubles any embedded quote before wrapping: a"b becomes "a""b".
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Appends using Encoding.Default and creates the file if needed; on failure it logs the
        /// message and returns false.
        /// </summary>
        private static bool SaveToFile(string fileName, string text)
        {
            bool bErr = false;
            try
            {
                using (StreamWriter outfile = new StreamWriter(fileName, true, System.Text.Encoding.Default))
                {
                    outfile.WriteLine(text);
                }
            }
            catch (Exception err)
            {
                MsgToFileOrConsoleWriteLine($"Произошла ошибка - {err.Message}", false);
                bErr = true;
            }
            return !bErr;
        }

        /// <summary>
        /// Returns false only when writing to the log file throws; in console mode, bReadKey pauses
        /// for a key press.
        /// </summary>
        public static bool MsgToFileOrConsoleWriteLine(string text, bool bReadKey = true)
        {
            bool bErr = false;

            if (!string.IsNullOrEmpty(FileNameForMsg))
            {
                try
                {
                    using (StreamWriter outfile = new StreamWriter(FileNameForMsg, true, System.Text.Encoding.Default))
                    {
                        outfile.WriteLine(text);
                    }
                }
                catch (Exception)
                {
                    bErr = true;
                }
            }
            else
            {
                Console.WriteLine(text);
                if (bReadKey)
                    Console.ReadKey();
            }
            return !bErr;
        }

        /// <summary>
        /// Prompts and returns the typed line. In log-file mode the prompt is only written and ""
        /// is returned, so callers fall into their empty-input checks.
        /// </summary>
        public static string MsgToFileOrConsoleWrite(string text)
        {
            string answer = "";
            if (!string.IsNullOrEmpty(FileNameForMsg))
            {
                try
                {
                    using (StreamWriter outfile = new StreamWriter(FileNameForMsg, true, System.Text.Encoding.Default))
                    {
                        outfile.WriteLine(text);
                    }
                }
                catch (Exception)
                { }
            }
            else
            {
                Console.Write(text);
                answer = Console.ReadLine();
            }

            return answer;
        }
    }
}
