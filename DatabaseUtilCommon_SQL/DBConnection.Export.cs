/*
 * Exports one database object, or every object of one kind, from the database named by
 * l_fileNameAlone to a file under e_location. ExportDBObjects first builds the output path: it
 * swaps the characters in the Specialchar map out of the object name, adds a subfolder, and adds
 * an extension based on the option. Data sent to a spreadsheet is passed to ExportasXLS. All other
 * exports get scripts from the dynamic server, scripter, options and URN collection objects
 * created by the class. Failures are reported through m_errorCode and a false return rather than
 * thrown.
 */
#region Using Directives

using System;


using System.Collections.Generic;

using System.DirectoryServices.AccountManagement;

using System.Management;


using System.Text;


using System.Windows.Forms;



using ErrorHandling_SQL;





#endregion





namespace DatabaseUtilCommon_SQL

{
    public partial class DBConnection

    {

        /// <summary>
        /// s_objName picks one object by exact name, and an empty string picks all objects of type
        /// _name. _expMethod chooses schema or data, and _expOption chooses the .sql or .xls
        /// extension. Returns true when the export runs, including when _name matches no known type
        /// and the file ends up with nothing added. Returns false when the database is missing or
        /// any step throws.
        /// </summary>
        public bool ExportDBObjects(String s_objName,





                          String _name,



                          String e_location,



                          Int32 _expMethod,



                          Int32 _expOption)

        {

            // The output path is built up here in stages: first the folder, then the base file
            // name, then the extension.
            String snm = "";

            // Declared outside the try so the catch can close a file that was opened before the
            // failure.
            System.IO.StreamWriter file = null;

            try

            {

                string sname = string.Empty;

                // The map is only scanned when the name holds one of these characters. If no map
                // key matches, sname stays empty and the raw name is used for the file.
                if (s_objName.Contains("\\") || s_objName.Contains("//") || s_objName.Contains("|") || s_objName.Contains("*") || s_objName.Contains(":") || s_objName.Contains("?") || s_objName.Contains("<") || s_objName.Contains(">"))

                {

                    foreach (KeyValuePair<string, string> item in Specialchar)

                    {

                        if (s_objName.Contains(item.Key))

                        {

                            // The first match is replaced in s_objName and each later match is
                            // replaced in the result, so the replacements add up. For example, a
                            // name holding both ':' and '?' has both swapped out. Only the file
                            // name uses the swapped text, while the object lookups below still
                            // compare against the raw s_objName.
                            sname = (string.IsNullOrEmpty(sname) ? s_objName : sname).Replace(item.Key, item.Value);

                        }

                    }

                }

                // Each database gets its own subfolder, named after the database, inside
                // e_location.
                snm = System.IO.Path.Combine(e_location, l_fileNameAlone);



                if (!System.IO.Directory.Exists(snm))

                {

                    System.IO.Directory.CreateDirectory(snm);

                }

                Logger.Info("Export Location --> " + snm);

                if (string.IsNullOrEmpty(sname))

                {

                    // For example, e_location "out", database "Sales" and object "Orders" give
                    // out\Sales\Sales_Orders. An empty s_objName gives out\Sales\Sales_.
                    snm = System.IO.Path.Combine(snm, l_fileNameAlone + "_" + s_objName);

                }

                else 

                {

                    snm = System.IO.Path.Combine(snm, l_fileNameAlone + "_" + sname);

                }



                if (_expOption == EXPORTASSQL)

                {

                    // Any option other than SQL or XLS leaves the path without an extension.
                    snm = snm + ".sql";



                }



                else if (_expOption == EXPORTASXLS)

                {

                    snm = snm + ".xls";

                }



                // The spreadsheet route skips all server scripting, but it still gets the folder
                // created above. Any exception from ExportasXLS is handled by the outer catch.
                if (_expMethod == EXPORTASDATA && _expOption == EXPORTASXLS)

                {

                    ExportasXLS(snm, s_objName, _name);
                    return true;

                }



                if (oServer == null)

                {

                    // The error code is set before throwing, so the catch keeps this code instead
                    // of replacing it with the generic one.
                    m_errorCode = ErrorCode.EMPTY_SQL_SERVER_OBJECT;

                    throw new Exception("Server object is Null/Empty");

                }



                // The database is looked up by the same name used for the folder and file prefix.
                dynamic oDatabase = oServer.Databases[l_fileNameAlone];



                if (oDatabase != null)

                {

                    // These objects are dynamic, so their members are only resolved at run time. A
                    // misspelled property fails only when it is reached, and that failure goes to
                    // the outer catch.
                    dynamic oScripter = createScripter(oServer);



                    if (oScripter == null)

                        throw new Exception("Scripter object is Null/Empty");



                    oServer.SetDefaultInitFields(true);

                    Logger.Info("Fetching Propertie is over");



                    dynamic ooptions = createScriptingOptions();



                    if (ooptions == null)

                        throw new Exception("ScriptingOptions object is Null/Empty");



                    // These options only take effect through oScripter.EnumScript. The per-object
                    // Script() calls below take no options argument.
                    ooptions.DriAll = true;

                    ooptions.ClusteredIndexes = true;

                    ooptions.Default = true;

                    ooptions.DriAll = true;

                    ooptions.Indexes = true;

                    ooptions.IncludeHeaders = true;

                    ooptions.AppendToFile = false;



                    ooptions.ToFileOnly = true;

                    ooptions.ScriptData = true;



                    oScripter.Options = ooptions;



                    dynamic oUrnCollection = createUrnCollection();



                    if (oUrnCollection == null)

                        throw new Exception("UrnCollection object is Null/Empty");





                    // The file opens in append mode with UTF-16 encoding, so exporting the same
                    // object again adds to the existing file instead of replacing it. It is opened
                    // only after every factory object has been checked.
                    file = new System.IO.StreamWriter(snm, true, UnicodeEncoding.Unicode);                                               



                    if (_expMethod == EXPORTSCHEMA)

                    {



                        Logger.Info("Wizard going to start export the schema.");



                        // CompareTo with zero is a case-sensitive, culture-aware match against the
                        // type constants. More than one branch can never match, because each
                        // compares the same _name.
                        if (_name.CompareTo(TABLE) == 0)



                        {



                            foreach (var tb in oDatabase.Tables)



                            {



                                // An empty s_objName skips this filter, so every table is scripted
                                // into the same file.
                                if (s_objName.Length > 0 && tb.Name.CompareTo(s_objName) != 0)

                                    continue;





                                Logger.Info("Object Name : " + s_objName + " Object Type : " + _name);



                                foreach (string s in tb.Script())



                                {



                                    Logger.Info("data1");



                                    file.WriteLine(s);

                                    // "GO" after each script line splits the output into batches
                                    // for SQL Server tools.
                                    file.WriteLine("GO");

                                    Logger.Info("data2");



                                }



                            }

                        }



                        if (_name.CompareTo(VIEW) == 0)

                        {



                            oScripter.Options.ScriptSchema = true;



                            oScripter.Options.ScriptData = false;



                            oScripter.Options.WithDependencies = true;



                            oScripter.Options.IncludeIfNotExists = true;



                            foreach (var vw in oDatabase.Views)

                            {

                                if (s_objName.Length > 0 && vw.Name.CompareTo(s_objName) != 0)

                                    continue;



                                Logger.Info("Object Name : " + s_objName + " Object Type : " + _name);



                                foreach (string s in vw.Script())

                                {



                                    file.WriteLine(s);

                                    file.WriteLine("GO");



                                }

                            }



                        }



                        if (_name.CompareTo(STORED_PROCEDURE) == 0)



                        {

                            foreach (var sp in oDatabase.StoredProcedures)



                            {

                                if (s_objName.Length > 0 && sp.Name.CompareTo(s_objName) != 0)

                                    continue;



                                Logger.Info("Object Name : " + s_objName + " Object Type : " + _name);



                                foreach (string s in sp.Script())

                                {



                                    file.WriteLine(s);

                                    file.WriteLine("GO");



                                }

                            }



                        }



                        if (_name.CompareTo(USER) == 0)



                        {

                            foreach (var usr in oDatabase.Users)



                            {

                                if (s_objName.Length > 0 && usr.Name.CompareTo(s_objName) != 0)

                                    continue;

                                Logger.Info("Object Name : " + s_objName + " Object Type : " + _name);

                                foreach (string s in usr.Script())

                                {



                                    file.WriteLine(s);

                                    file.WriteLine("GO");



                                }

                            }



                        }



                    }



                    else if (_expMethod == EXPORTASDATA)



                    {

                        Logger.Info("Wizard going to start export the data.");



                        if (_name.CompareTo(TABLE) == 0)

                        {

                            // The collection is cleared again for each table below, so it holds
                            // exactly one URN when EnumScript runs. Each table's output therefore
                            // stays separate.
                            oUrnCollection.Clear();



                            foreach (var tb in oDatabase.Tables)

                            {

                                if (s_objName.Length > 0 && tb.Name.CompareTo(s_objName) != 0)

                                    continue;



                                oUrnCollection.Clear();

                                oUrnCollection.Add(tb.Urn);



                                Logger.Info("Object Name : " + s_objName + " Object Type : " + _name);



                                try

                                {



                                    // Unlike the Script() branches, EnumScript output is written
                                    // without "GO" separators.
                                    foreach (object s in oScripter.EnumScript(oUrnCollection))

                                    {



                                        file.WriteLine((string)s);

                                    }



                                }



                                catch (Exception ex)



                                {

                                    // The error is logged here with its object type and then
                                    // rethrown. The outer catch then sets the error code, closes
                                    // the file and returns false.
                                    Logger.Error("Exception occured in writing table data into file -->" + ex);

                                    throw ex;

                                }

                            }

                        }



                        if (_name.CompareTo(VIEW) == 0)

                        {



                            oUrnCollection.Clear();



                            oScripter.Options.ScriptSchema = true;



                            oScripter.Options.ScriptData = true;



                            oScripter.Options.WithDependencies = true;



                            oScripter.Options.IncludeIfNotExists = true;



                            foreach (var vw in oDatabase.Views)
                            {
                                if (s_objName.Length > 0 && vw.Name.CompareTo(s_objName) != 0)
                                    continue;



                                oUrnCollection.Clear();
                                oUrnCollection.Add(vw.Urn);



                                Logger.Info("Object Name : " + s_objName + " Object Type : " + _name);

                                try
                                {
                                    foreach (object s in oScripter.EnumScript(oUrnCollection))
                                    {
                                        file.WriteLine((string)s);                                        
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error("Exception occured in writing views data into file -->" + ex);
                                    throw ex;
                                }
                            }

                        }



                        if (_name.CompareTo(STORED_PROCEDURE) == 0)

                        {

                            // Stored procedures and users have no data of their own, so the data
                            // branch writes their definitions the same way the schema branch does.
                            foreach (var sp in oDatabase.StoredProcedures)
                            {
                                if (s_objName.Length > 0 && sp.Name.CompareTo(s_objName) != 0)

                                    continue;

                                Logger.Info("Object Name : " + s_objName + " Object Type : " + _name);                                

                                try
                                {
                                    foreach (object s in sp.Script())
                                    {
                                        file.WriteLine((string)s);
                                        file.WriteLine("GO");
                                    }
                                }

                                catch (Exception ex)

                                {

                                    Logger.Error("Exception occured in writing stored procedure data into file -->" + ex);

                                    throw ex;

                                }

                            }

                        }



                        // The user definitions go through the same filter and "GO" output as in
                        // the schema branch.
                        if (_name.CompareTo(USER) == 0)

                        {

                            foreach (var usr in oDatabase.Users)
                            {
                                if (s_objName.Length > 0 && usr.Name.CompareTo(s_objName) != 0)

                                    continue;



                                Logger.Info("Object Name : " + s_objName + " Object Type : " + _name);

                                try
                                {
                                    foreach (string s in usr.Script())
                                    {
                                        file.WriteLine(s);
                                        file.WriteLine("GO");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error("Exception occured in writing users data into file -->" + ex);
                                    throw ex;
                                }

                            }

                        }

                    }

                    // This close is only reached on success. Exceptions leave the file to the
                    // outer catch, and the missing-database return never opens it.
                    file.Close();

                }

                else

                {

                    // This branch returns directly from inside the try, so the catch does not run.
                    // No file has been opened yet, although the folder has already been created.
                    Logger.Error("Database is not available in server");

                    m_errorCode = ErrorCode.DB_NOT_AVAILABLE_IN_SERVER;

                    return false;

                }

            }

            catch (Exception ex)

            {



                // The generic code is only used when no earlier step set a more specific one, such
                // as the null-server case.
                if (m_errorCode == 0)

                    m_errorCode = ErrorCode.ERROR_IN_RESTORE_OBJECT;

                if (file != null)

                    file.Close();



                Logger.Error("Exception occured while restoring objects as file--> " + ex);

                // No exception reaches the caller. The reason is left in m_errorCode and the log.
                return false;

            }

            return true;

        }

    }

}
