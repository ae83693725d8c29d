/*
 * Console entry point that takes six positional arguments: source file, SQL file, table name, Y/N
 * create flag, log file and owner role. It prompts for any of the first four that were left out,
 * validates them, then runs ParseDbf.SetFileSqlFromFileDbf with batches of 10000 rows. Every
 * outcome is reported through Postgresql's message helpers, which write to the log file when one
 * was given.
 */
using System;
using System.IO;
using System.Linq;

namespace DbfToFileSql
{
    class Program
    {
        static void Main(string[] args)
        {
            string fileDbf = args != null && args.Count() > 0 && !string.IsNullOrEmpty(args[0]) ? args[0] : "";
            string fileSql = args != null && args.Count() > 1 && !string.IsNullOrEmpty(args[1]) ? args[1] : "";
            string tableName = args != null && args.Count() > 2 && !string.IsNullOrEmpty(args[2]) ? args[2] : "";
            string bCreateTable = args != null && args.Count() > 3 && !string.IsNullOrEmpty(args[3]) ? args[3] : "";
            // FileNameForMsg is set before any prompt, so with a log file the prompts below return
            // "" and a missing argument ends the run at its check.
            Postgresql.FileNameForMsg = args != null && args.Count() > 4 && !string.IsNullOrEmpty(args[4]) ? args[4].ToLower() : "";
            // Owner role used in the ALTER ... OWNER statements when no sixth argument is given.
            string pgUser = args != null && args.Count() > 5 && !string.IsNullOrEmpty(args[5]) ? args[5] : "postgresql";

            bool bOk = false;

            if (string.IsNullOrEmpty(fileDbf))
            {
                fileDbf = Postgresql.MsgToFileOrConsoleWrite("Введите полный путь к dbf файлу: ");
            }
            // The extension check is case-insensitive, and an empty path fails File.Exists.
            if (!File.Exists(fileDbf) || new FileInfo(fileDbf).Extension.ToLower() != ".dbf")
            {
                Postgresql.MsgToFileOrConsoleWriteLine($"Файл {fileDbf} или не существует или не имеет расширение Dbf");
                return;
            }

            if (string.IsNullOrEmpty(fileSql))
            {
                fileSql = Postgresql.MsgToFileOrConsoleWrite("Введите полный путь к sql файлу: ");
            }
            // The directory is checked only for a non-empty path, so FileInfo is never built from
            // "".
            if (fileSql != "" && !Directory.Exists(new FileInfo(fileSql).DirectoryName))
            {
                Postgresql.MsgToFileOrConsoleWriteLine($"Директория {new FileInfo(fileSql).DirectoryName} не существует");
                return;
            }
            if (fileSql == "" || new FileInfo(fileSql).Extension.ToLower() != ".sql")
            {
                Postgresql.MsgToFileOrConsoleWriteLine($"Файл {fileSql} не имеет расширение sql");
                return;
            }

            if (string.IsNullOrEmpty(tableName))
            {
                tableName = Postgresql.MsgToFileOrConsoleWrite("Введите название таблицы, которую создадим в БД postgreSql  : ");
            }
            if (string.IsNullOrEmpty(tableName))
            {
                Postgresql.MsgToFileOrConsoleWriteLine("Не ввели название таблицы");
                return;
            }

            if (string.IsNullOrEmpty(bCreateTable))
            {
                bCreateTable = Postgresql.MsgToFileOrConsoleWrite("Итоговый файл sql создается с секцией CREATE TABLE (Y/N): ");
            }
            if (string.IsNullOrEmpty(bCreateTable))
            {
                Postgresql.MsgToFileOrConsoleWriteLine("Не ввели признак создания итогового файл sql с секцией CREATE TABLE");
                return;
            }

            try
            {
                // Only "Y" or "y" turns on the CREATE section; any other answer writes INSERT
                // statements only.
                bOk = ParseDbf.SetFileSqlFromFileDbf(fileDbf, fileSql, tableName, 10000, bCreateTable.ToUpper() == "Y", pgUser);
            }
            catch (Exception err)
            {
                bOk = false;
                Postgresql.MsgToFileOrConsoleWriteLine($"Произошла ошибка - {err.Message}", false);
            }
            finally
            {
                // Always reports the result; in console mode it then waits for a key.
                string ss;
                if (bOk)
                    ss = $"Создание файла {fileSql} закончилось успешно!";
                else
                    ss = $"Создание файла {fileSql} закончилось c ошибками!";

                Postgresql.MsgToFileOrConsoleWriteLine(ss, true);
            }
        }
    }
}
