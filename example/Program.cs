/*
 * Connects with the connection string given as the only argument and has AclGenerator build the
 * list of ACL views. It prints each view's name, marked when deleted, with its SQL, then hands the
 * same list to ACLHandler on the open connection. The handler steps run in this order:
 * pre-actions, the view action, post-actions, then the after-scripting step.
 */
using System;
using System.Data.SqlClient;
using Cydemex.TalroZa.Server.Acl;
using Cydemex.TalroZa.Server.Acl.Acl;
using Cydemex.TalroZa.Server.Acl.Facade;

namespace Cydemex.TalroZa.Server.Acl.Example
{
    /// <summary>
    /// Does what the administration screen does: generates the ACL views of all companies, then
    /// installs the ACL functions, creates the views with their rows and runs the after-actions.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A wrong argument count exits with 2 and all steps done exit with 0; no exception
            // from the steps is caught.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example <connection string>");
                return 2;
            }
            using (SqlConnection connection = new SqlConnection(args[0]))
            {
                connection.Open();
                AclGenerator generator = new AclGenerator();
                // The handlers are attached before GetDatabaseView, so messages raised during that
                // call reach the console.
                generator.Info += (sender, e) => Console.WriteLine("Info: " + e.Message);
                generator.Warn += (sender, e) => Console.WriteLine("Varning: " + e.Message);
                generator.Error += (sender, e) => Console.WriteLine("Fel: " + e.Message + " " + e.ErrorException);
                ViewInformationList vyer = generator.GetDatabaseView(connection, null, null, null);
                foreach (ViewInformation vy in vyer)
                {
                    Console.WriteLine("{0}{1}", vy.Name, vy.IsDeleted ? " (borttagen)" : string.Empty);
                    Console.WriteLine(vy.Sql);
                }

                ACLHandler handler = new ACLHandler(connection, null);
                handler.ProgressChanged += (sender, e) => Console.WriteLine("Klart: {0} %", e.ProgressPercentage);
                handler.PerformAclViewPreActions();
                handler.PerformAclViewAction(vyer, true, true);
                handler.PerformAclViewPostActions();
                handler.AfterDatabaseScriptingCompleted();
            }
            return 0;
        }
    }
}
