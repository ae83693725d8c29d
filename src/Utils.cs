/*
 * Wrappers over ParseDbf.ReadDBFStruct that reshape field descriptors into string arrays or
 * FieldDbfTuns lists, plus string helpers that split backslash-separated paths. Unlike the
 * converter, both DBStruct overloads keep '0' descriptors.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

namespace DbfToFileSql
{
    public static class Utils
    {
        /// <summary>
        /// Returns name, type letter, width and decimals as strings for each field, with the header
        /// record count passed back through reccount; returns null when the file is missing or
        /// reading threw.
        /// </summary>
        public static List<string[]> DBStruct(string file, ref Int32 reccount)
        {
            if (!File.Exists(file))
                return null;

            ArrayList fields = ParseDbf.ReadDBFStruct(file, ref reccount);
            if (fields == null)
                return null;

            List<string[]> resFields = new List<string[]>();

            foreach (Object field in fields)
            {
                string[] stringFileField = { "", "", "", "" };

                stringFileField[0] = ((ParseDbf.FieldDescriptor)field).fieldName;
                stringFileField[1] = ((ParseDbf.FieldDescriptor)field).fieldType.ToString();
                stringFileField[2] = ((ParseDbf.FieldDescriptor)field).fieldLen.ToString();
                stringFileField[3] = ((ParseDbf.FieldDescriptor)field).count.ToString();

                resFields.Add(stringFileField);
            }

            return resFields;
        }

        /// <summary>
        /// Same data shaped as FieldDbfTuns; the record count is read and then discarded.
        /// </summary>
        public static List<FieldDbfTuns> DBStruct(string file)
        {
            if (!File.Exists(file))
                return null;
            Int32 reccount = 0;

            ArrayList fields = ParseDbf.ReadDBFStruct(file, ref reccount);
            if (fields == null)
                return null;

            List<FieldDbfTuns> resFields = new List<FieldDbfTuns>();

            foreach (Object field in fields)
            {
                resFields.Add(new FieldDbfTuns
                {
                    Name = ((ParseDbf.FieldDescriptor)field).fieldName,
                    Type = ((ParseDbf.FieldDescriptor)field).fieldType.ToString(),
                    Size = ((ParseDbf.FieldDescriptor)field).fieldLen,
                    Dec = ((ParseDbf.FieldDescriptor)field).count
                });
            }
            return resFields;
        }

        public static String GetPathName(string fileNameFull)
        {
            // Text before the last backslash, upper-cased: "C:\Data\t.dbf" gives "C:\DATA".
            return (fileNameFull.Substring(0, fileNameFull.LastIndexOf("\\"))).ToUpper();
        }

        public static String GetFileNamePostgres(string path, string fileNameFull)
        {
            // Убираем путь
            string fileNameSmall = fileNameFull.Substring(path.Length + 1).ToLower();
            // Убираем расширение
            fileNameSmall = fileNameSmall.Substring(0, (fileNameSmall).LastIndexOf("."));
            // Ставим разделитель _
            fileNameSmall = fileNameSmall.Replace("\\", "_");
            return fileNameSmall;
        }

        public static String GetFileNameSmall(string fileNameFull)
        {
            // Text after the last backslash, lower-cased: "C:\Data\T.DBF" gives "t.dbf".
            return (fileNameFull.Substring(fileNameFull.LastIndexOf("\\") + 1)).ToLower();
        }
    }
}
