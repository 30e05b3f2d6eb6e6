/*
 * Loads, in one query, every combination of user, company and person-profile key concept that has
 * no detail value, then answers per company and user whether any such row exists.
 * LoadValidationRows must run before IsComplete or GetMissingDetailsText, which otherwise throw
 * ArgumentException. The rows are a snapshot and are not refreshed. Both lookups go through the
 * DataView sorted on FTG_NR then LOP_NR_ANV, so a user's missing rows come back from a single
 * FindRows call.
 */
using System;
using System.Data;
using System.Text;
using Cydemex.TalroZa.Server.Acl;

/// <summary>
/// Klass för validering av att behörighetsdetaljer finns innan vygenerering.
/// </summary>
internal class ValidationChecker
{
    private DataTable dataTable;
    private IDbConnectionStateProvider main;

    public ValidationChecker(IDbConnectionStateProvider vygen)
    {
        this.main = vygen;
    }

    /// <summary>
    /// Dbkoppling
    /// </summary>
    public IDbConnectionStateProvider Main
    {
        get { return main; }
        set { main = value; }
    }

    /// <summary>
    /// Laddar data från databasen
    /// </summary>
    public void LoadValidationRows()
    {
        dataTable = new DataTable("Validering");
        StringBuilder sql = new StringBuilder(900);
        sql.AppendLine("SELECT DISTINCT anv.LOP_NR_ANV,");
        sql.AppendLine("\t\t\t\t\t\t\t\tanv.NAMN as ANVNAMN, ");
        sql.AppendLine("\t\t\t\t\t\t\t\tftggrp.FTG_NR, ");
        sql.AppendLine("\t\t\t\t\t\t\t\tnbegrepp.KLARTEXT as NYCKELBEGREPP,");
        sql.AppendLine("\t\t\t\t\t\t\t\tpersonprof.LOP_NR_PERSONPROFIL,");
        sql.AppendLine("\t\t\t\t\t\t\t\tpersonprof.NAMN as PERSONPROFILNAMN");
        sql.AppendLine("FROM BA_ANV anv");
        sql.AppendLine("INNER JOIN BA_FTG_ANV_ANVGRP  ftggrp ON anv.LOP_NR_ANV = ftggrp.LOP_NR_ANV");
        sql.AppendLine("INNER JOIN BA_ANVGRP grp  ON ftggrp.LOP_NR_ANVGRP = grp.LOP_NR_ANVGRP");
        sql.AppendLine("INNER JOIN BA_PERSONPROFIL_NYCKEL nyckel ON nyckel.LOP_NR_PERSONPROFIL = grp.LOP_NR_PERSONPROFIL");
        sql.AppendLine("INNER JOIN BA_PERSONPROFIL personprof ON personprof.LOP_NR_PERSONPROFIL = grp.LOP_NR_PERSONPROFIL");
        sql.AppendLine("INNER JOIN BA_NYCKELBEGREPP nbegrepp ON nbegrepp.LOP_NR_NYCKELBEGREPP = nyckel.LOP_NR_NYCKELBEGREPP");
        sql.AppendLine("LEFT OUTER JOIN BA_PERSONPROFIL_DETALJER det ON ");
        sql.AppendLine("\t\t\t\t\t\t\t\t\t\t\t\tnyckel.LOP_NR_NYCKEL = det.LOP_NR_NYCKEL ");
        sql.AppendLine("\t\t\t\t\t\t\t\t\t\t\t\tAND nyckel.LOP_NR_NYCKELBEGREPP = det.LOP_NR_NYCKELBEGREPP");
        sql.AppendLine("\t\t\t\t\t\t\t\t\t\t\t\tAND grp.LOP_NR_PERSONPROFIL = det.LOP_NR_PERSONPROFIL");
        // The LEFT JOIN combined with det.VARDE is null keeps key concepts that have no detail row
        // or a null value; person profile 1 is excluded from the check.
        sql.AppendLine("WHERE det.VARDE is null\tAND grp.LOP_NR_PERSONPROFIL<>1");
        using (IDbCommand cmd = Utils.GetNewCommand(Main, sql.ToString()))
        {
            using (IDataReader dr = cmd.ExecuteReader())
            {
                dataTable.Load(dr);
            }
        }
        dataTable.DefaultView.Sort = "FTG_NR, LOP_NR_ANV";
    }

    public Boolean IsComplete(int ftgnr, int lopnranv)
    {
        DataRowView[] drv = FindMissingRows(ftgnr, lopnranv);

        if (drv.Length == 0)
            return true;

        return false;
    }

    /// <summary>
    /// Example: rows whose ANVNAMN is U and whose concepts are X and Y give the lead sentence
    /// naming U, followed by X, Y. The trailing comma and space are cut off, and a user with no
    /// missing rows yields an empty string.
    /// </summary>
    public String GetMissingDetailsText(int ftgnr, int lopnranv)
    {
        StringBuilder sb = new StringBuilder();
        DataRowView[] drv = FindMissingRows(ftgnr, lopnranv);

        if (drv.Length != 0)
        {
            DataRowView anvanamn = drv[0];
            sb.AppendFormat("Behörighet kan inte byggas för {0}. Behörighetsdetaljer saknas för ", anvanamn["ANVNAMN"].ToString());
            foreach (DataRowView rows in drv)
                sb.Append(rows["NYCKELBEGREPP"].ToString() + ", ");
        }
        String s = sb.ToString();
        if (s.Length >= 2)
            s = s.Substring(0, s.Length - 2);
        return s;
    }

    private DataRowView[] FindMissingRows(int ftgnr, int lopnranv)
    {
        if (dataTable == null)
            throw new ArgumentException("Valdering är inte initierad");
        // FindRows searches on the sort key, so these values must stay in the FTG_NR, LOP_NR_ANV
        // order set in LoadValidationRows.
        return dataTable.DefaultView.FindRows(new object[] { ftgnr, lopnranv });
    }
}
