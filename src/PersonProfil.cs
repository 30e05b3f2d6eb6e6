/*
 * Builds and runs the SQL views that decide which BA_FTG_PERS rows a user may reach under one
 * person profile, and loads that profile's key concepts and detail ranges. LoadNyckel must run
 * first, for this profile and every other profile of the same user, because view building reads
 * each profile's Nyckel. CreateViews can create up to three views. View "0" is a UNION of SELECTs,
 * each tagging rows with a numeric permission level in X. View "1" groups view 0 per row and keeps
 * max(X). The final view either joins BA_FTG_PERS to view 1 or is a simple company-wide select.
 * GetViewInformation builds the same SQL without executing it, and isAP picks this user profile
 * alone versus all of the user's profiles.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

namespace Cydemex.TalroZa.Server.Acl
{
	/// <summary>
	/// Klass med information kring personers behörigheter (ett grupptillhörighetsobjekt i Cydemex).
	/// </summary>
	/// <remarks>
	/// <h3>Firma/användarprofil</h3>
	/// <p>
	/// Klassen binder samman och beräknar ett flertal egenskaper. Den kopplar ihop 
	/// den aktuella PersonProfilen med AnvandarProfil. 
	/// Firmat nås genom Anvandare från AnvandarProfil. 
	/// </p>
	/// </remarks>
	public class PersonProfil
	{
#region fields
		AnvandarProfil mAnvandarProfil;
		CydemexBehorighetsTyp mBehorighet;
		char mTyp;
		bool mSkapaVy;
		int mLopNrPersonProfil;
		string mNamn;
		/// <summary>
		/// Assigned only by LoadNyckel and null until then; every view-building path that reads
		/// Nyckel.NyckelBegrepp depends on that call.
		/// </summary>
		Nyckel mNyckel;
		/// <summary>
		/// Filled by PersonDetailsQueryInitializer, which appends and never clears, so loading
		/// twice adds the rows twice.
		/// </summary>
		List<LonkansligtDetaljer> mDetaljer;

		/// <summary>
		/// Cached answer of HasEmptyDetaljVarden. The flag below turns true after the first query
		/// and is never reset in this class, so later changes to LopNrPersonProfil do not cause a
		/// new query.
		/// </summary>
		bool mHasEmptyDetaljVarden;
		bool mHasSynchronizedDetaljVarden = false;
#endregion
#region constructors
		/// <summary>
		/// Initierar en ny instans av Cydemex.TalroZa.Server.Acl.PersonProfil.
		/// </summary>
		/// <param name="anvandarProfil"></param>
		public PersonProfil(AnvandarProfil anvandarProfil)
		{
			mDetaljer = new List<LonkansligtDetaljer>();
			mAnvandarProfil = anvandarProfil;
		}
#endregion
#region properties
		/// <summary>
		/// Hämtar/sätter aktuell AnvandarProfil för efterfrågad/tilldelad information.
		/// </summary>
		public AnvandarProfil AnvandarProfil
		{
			get
			{ return mAnvandarProfil; }

			set
			{ mAnvandarProfil = value; }
		}
		/// <summary>
		/// Hämtar eller sätter den behörighetstypen en viss personprofil kan hantera.
		/// </summary>
		public CydemexBehorighetsTyp Behorighet
		{
			get
			{ return mBehorighet; }

			set
			{ mBehorighet = value; }
		}
		/// <summary>
		/// Hämta/tilldela typen på en person.
		/// </summary>
		public char Typ
		{
			get
			{ return mTyp; }

			set
			{ mTyp = value; }
		}
		/// <summary>
		/// Hämta/tilldela om en vy skall skapas eller ej för personen.
		/// </summary>
		public bool SkapaVy
		{
			get
			{ return mSkapaVy; }

			set
			{ mSkapaVy = value; }
		}
		/// <summary>
		/// Hämta/tilldela ett löpnummer för en personprofil.
		/// </summary>
		public int LopNrPersonProfil
		{
			get
			{ return mLopNrPersonProfil; }

			set
			{ mLopNrPersonProfil = value; }
		}
		/// <summary>
		/// Hämta/tilldela namnet på en personprofil.
		/// </summary>
		public string Namn
		{
			get
			{ return mNamn; }

			set
			{ mNamn = value; }
		}
		/// <summary>
		/// Hämtar löpnumret på aktuellt företag. Metoden siktar
		/// via AnvandarProfil på Anvandare som i sin tur returnerar
		/// FtgNr från klassen Foretag.
		/// </summary>
		public int FtgNr
		{
			// Follows AnvandarProfil, Anvandare and Foretag in turn, so a null anywhere in that
			// chain throws NullReferenceException here.
			get
			{ return AnvandarProfil.Anvandare.Foretag.FtgNr; }
		}
		/// <summary>
		/// Hämtar löpnumret på aktuell användare. Metoden siktar
		/// via AnvandarProfil på Anvandare som i sin tur returnerar
		/// LopNrAnv från klassen Anvandare.
		/// </summary>
		public int LopNrAnv
		{
			get
			{ return AnvandarProfil.Anvandare.LopNrAnv; }

		}
		/// <summary>
		/// Returnerar en referens till klassen Nyckel åliga för aktuell personprofil.
		/// </summary>
		public Nyckel Nyckel
		{
			get
			{ return mNyckel; }
		}
		/// <summary>
		/// The user profile's own number; used only as the extra argument to Utils.GetVyName that
		/// makes the per-user-profile (AP) view names.
		/// </summary>
		private int LopNrAnvGrp
		{
			get
			{ return AnvandarProfil.LopNrAnvProfil; }

		}
		/// <summary>
		/// Hämtar information om lönkänsliga detaljer på befintlig persons personprofil.
		/// </summary>
		public List<LonkansligtDetaljer> Detaljer
		{
			get
			{ return mDetaljer; }

			set
			{ mDetaljer = value; }
		}
		private bool HasEmptyDetaljVarden
		{
			get
			{
				if (mHasSynchronizedDetaljVarden)
					return mHasEmptyDetaljVarden;

				// The query returns the profile number when the profile has no rows in
				// ba_personprofil_detaljer and its type is A, N or T. No match gives a null
				// scalar, which Convert.ToInt32 turns into 0, so the result is false. Example:
				// profile 12 of type 'N' with no detail rows returns 12, so the property is true.
				using (System.Data.IDbCommand lCmdChk = Utils.GetNewCommand(AnvandarProfil.Anvandare.Foretag.Main))
				{
					StringBuilder lSB = new StringBuilder(208);

					lSB.AppendFormat("select distinct lop_nr_personprofil{0}", Environment.NewLine);
					lSB.AppendFormat("from alwar.ba_personprofil bp{0}", Environment.NewLine);
					lSB.AppendFormat("where bp.lop_nr_personprofil not in (select distinct lop_nr_personprofil from alwar.ba_personprofil_detaljer){0}", Environment.NewLine);
					lSB.AppendFormat("and lop_nr_personprofil = @lopNrPP{0}", Environment.NewLine);
					lSB.AppendFormat("and typ in ('A','N','T')");

					lCmdChk.CommandText = lSB.ToString();
					lCmdChk.Parameters.Add(new SqlParameter("@lopNrPP", LopNrPersonProfil));

					mHasEmptyDetaljVarden = Convert.ToInt32(lCmdChk.ExecuteScalar()) > 0;
				}

				mHasSynchronizedDetaljVarden = true;
				return mHasEmptyDetaljVarden;
			}
		}
		#endregion

		#region GetViewInformation methods

		/// <summary>
		/// Returns how many entries it added: 0 or 1. A deleted view gets a name-only entry marked
		/// IsDeleted, with no SQL built. Otherwise the final view's SQL is built but not run, and
		/// it is paired with its inner query.
		/// </summary>
		public int GetViewInformation(bool isAP, bool isDeleted, ViewInformationList viewInformationList)
		{
			int lRetVal = 0;

			try
			{
				if (isDeleted)
				{
					// The AP name also carries the user-profile number, so each user profile gets
					// its own view while the non-AP view is shared per user.
					string lName = isAP ? Utils.GetVyName(this.FtgNr, this.LopNrAnv, LopNrAnvGrp, CydemexVyTyp.AnvVyAP) :  Utils.GetVyName(this.FtgNr, this.LopNrAnv, CydemexVyTyp.AnvVy);
					ViewInformation info = new ViewInformation(lName, this.IsEnskildAnvandare);
					info.IsDeleted = true;
					viewInformationList.Add(info);
					return 0;
				}

				StringBuilder lSB = new StringBuilder();

				// Passing false builds the text only. The call returns false only for an
				// enskild-only profile outside AP mode, and then nothing is added.
				if (!this.BuildViewStoredProc(isAP, false, lSB))
					return 0;

				lRetVal++;
				viewInformationList.Add(GetViewInformation(lSB.ToString(), isAP));
			}
			catch (Exception ex)
			{
				throw ex;
			}
			
			return lRetVal;
		}
	
		/// <summary>
		/// Pairs the outermost CREATE VIEW text with the grouped inner query from
		/// GetViewCreationCode before handing both to Utils.ExtractViewInformation.
		/// </summary>
		private ViewInformation GetViewInformation(string rawViewCreationCode, bool isAP)
		{
			return Utils.ExtractViewInformation(rawViewCreationCode, isAP, this.GetViewCreationCode(isAP), this.IsEnskildAnvandare);
		}
#endregion
		/// <summary>
		/// Metoden skapar samtliga erforderliga vyer för en person. 
		/// </summary>
		/// <returns>Antalet vyer som genererats.</returns>
		public int CreateViews(bool isAP)
		{
			int lRetVal = 0;

			// Returns 0 to 3. Views 0 and 1 are created only when BuildBaseViewStoredProc allows
			// them, and they must come in that order because view 1 selects from view 0. The final
			// view comes last because it may join view 1. Example: a non-AP call for a user whose
			// only profile is of type 'E' creates nothing and returns 0.
			if (BuildBaseViewStoredProc(isAP))
			{
				BuildViewStoredProc(isAP);
				StoredProcForNormalUsers(isAP);
				lRetVal += 2;
			}

			if (BuildViewStoredProc(isAP, true, null))
			{
				lRetVal++;
			}

			return lRetVal;
		}

		/// <summary>
		/// True only when the profile's type calls for filtered base views, its key concepts are
		/// not empty, and at least one counted profile exists. Example: a user with one 'N' profile
		/// whose concepts are filled returns true. A user who also holds profile 1 of type 'S'
		/// returns false, because that full-permission profile stops the count at 0.
		/// </summary>
		private bool BuildBaseViewStoredProc(bool isAP)
		{
			// Samtliga personprofiler med behörigheten "Normalbehörigheter" skall representeras i basvyn.
			// Personer med enskild behörighet (Dvs. av typen `E`) skall inte representeras i basvyn.
			bool lSyncBase =
				((HasNormalBehorighet && !IsEnskildAnvandare) ||
				 (HasBothNormalAndEnskildBehorighet) ||
				 (IsSystemAnvandare)) &&
				(!(HasBothNormalAndEnskildBehorighet && isAP)) &&
				(!CheckEmptyNyckelBegrepp(isAP));

			bool lLogWarn = true;

			List<AnvandarProfil> lAnvandarProfiler = new List<AnvandarProfil>();

			if (isAP)
			{
				lAnvandarProfiler.Add(AnvandarProfil);
			}
			else
			{
				lAnvandarProfiler = AnvandarProfil.Anvandare.AnvandarProfiler;
			}

			int ikount = 0;
			foreach (AnvandarProfil anv in lAnvandarProfiler)
			{
				// EndastEntre profiles are left out when all of the user's profiles are combined,
				// but counted when a single user profile is handled.
				bool skipBasePersProfil = anv.EndastEntre && !isAP;

				if (anv.PersonProfil.HasFullBehorighet)
				{
					// Om vi är systemanvändare OCH har profil 1 betyder detta att
					// vi har full behörighet.
					lLogWarn = false;
					ikount = 0;
					break;
				}
				if (anv.PersonProfil.Typ != 'E' && anv.PersonProfil.Typ != 'S' && !skipBasePersProfil)
					ikount++;
			}

			// Replaces whatever the loop set, so after the full-permission break the count of 0
			// yields false.
			lLogWarn = (ikount > 0);

			if (lSyncBase)
			{
				return lLogWarn;
			}

			return false;
		}


		/// <summary>
		/// Joins BA_FTG_PERS (xBFP) to view 1 (VY) on company and person, and copies VY.X as the
		/// permission column. In AP mode for an enskild profile, P_ID is compared with the user's
		/// own Pid as a literal, so only that person's row remains. Otherwise the join is
		/// row-to-row on VY.P_ID.
		/// </summary>
		void BuildViewStoredProc(bool isAP, string lVyName, string lBaseTableElement, System.Text.StringBuilder lSql)
		{
			string viewstpid = string.Empty;
			// Om vi använder enskild behörighet lägger vi in P_ID, annars VY.P_ID
			if (isAP && IsEnskildAnvandare)
			{
				viewstpid = AnvandarProfil.Anvandare.Pid.ToString();
			}
			else
			{
				viewstpid = "VY.P_ID";
			}
			lSql.AppendFormat("CREATE VIEW {0} ({1},X) AS " +
				"SELECT {2},{6} FROM {3} xBFP,{4} VY " +
				"WHERE xBFP.FTG_NR=VY.FTG_NR AND xBFP.P_ID={5}",
				lVyName,
				Utils.GetDisplayfields(AnvandarProfil.Anvandare.Foretag.Main),
				Utils.GetDisplayfields(AnvandarProfil.Anvandare.Foretag.Main, "xBFP"),
				"BA_FTG_PERS",
				lBaseTableElement,
				viewstpid,
				"VY.X");
		}

		/// <summary>
		/// Selects the whole company, narrowed to the user's own Pid only when isAP is set and the
		/// profile is enskild.
		/// </summary>
		void BuildViewStoredProc(bool isAP, string name, System.Text.StringBuilder sql)
		{
			BuildSimpleView(this.AnvandarProfil.Anvandare.Foretag.Main, isAP, this.IsEnskildAnvandare, this.AnvandarProfil.Anvandare.Foretag.FtgNr, this.AnvandarProfil.Anvandare.Pid, name, sql);
		}

		/// <summary>
		/// Makes a view over every row of the company, with X fixed at 2. The same display-field
		/// list serves as both column list and select list, since only one table is read. Example:
		/// ftgNr 5 with isAP and isEnskild true and pId -1 gives "... WHERE FTG_NR=5 AND P_ID =
		/// -1".
		/// </summary>
		public static void BuildSimpleView(IDbConnectionStateProvider main, bool isAP, bool isEnskild, int ftgNr, int pId, string name, System.Text.StringBuilder query)
		{
			query.AppendFormat("CREATE VIEW {0} ({1},X) AS SELECT {2},2 AS X FROM {3} WHERE FTG_NR={4}",
				name,
				Utils.GetDisplayfields(main),
				Utils.GetDisplayfields(main),
				"BA_FTG_PERS",
				ftgNr);
			if (isAP)
			{
				if (isEnskild)
				{
					// row-filtering.
					query.AppendFormat(" AND P_ID = {0}", pId);
				}
			}
		}

		/// <summary>
		/// Applies only in non-AP mode for a non-enskild profile. It is then true when every
		/// profile of the user is EndastEntre; TrueForAll also returns true for an empty list.
		/// </summary>
		private bool DetailsOrNoRestrictionsForAnyProfile(bool isAP)
		{
			if (!isAP && !IsEnskildAnvandare)
			{
				List<AnvandarProfil> lAnvandarProfiler = AnvandarProfil.Anvandare.AnvandarProfiler;
				return
				   (lAnvandarProfiler.TrueForAll(delegate(AnvandarProfil item) { return item.EndastEntre; }));
			}

			return false;
		}

		private bool BuildViewStoredProc(bool isAP, bool createVYone, System.Text.StringBuilder sql)
		{
			if (IsOnlyEnskild && !isAP) return false;

			// lVyName is the final view. lBaseTableElement names view 1, which
			// StoredProcForNormalUsers creates and the join overload reads.
			string lVyName = isAP ? Utils.GetVyName(this.FtgNr, this.LopNrAnv, LopNrAnvGrp, CydemexVyTyp.AnvVyAP) : Utils.GetVyName(this.FtgNr, this.LopNrAnv, CydemexVyTyp.AnvVy);
			string lBaseTableElement = isAP ? Utils.GetVyName(this.FtgNr, this.LopNrAnv, LopNrAnvGrp, CydemexVyTyp.AnvVyAP1) : Utils.GetVyName(this.FtgNr, this.LopNrAnv, CydemexVyTyp.AnvVy1);

			// With a null builder the SQL exists only inside this call, so it is useful only when
			// createVYone executes it, as CreateViews does.
			if (sql == null)
				sql = new StringBuilder();

			// Profiles of type 'N', 'S' and mixed 'E' go through the decision tree below. Any
			// other type, including an enskild-only profile, gets the simple view from the else
			// branch. For enskild-only in AP mode that view is filtered to the user's own Pid.
			if ((HasNormalBehorighet && !IsEnskildAnvandare) || (HasBothNormalAndEnskildBehorighet) || (IsSystemAnvandare))
			{
				if (!HasBothNormalAndEnskildBehorighet || !isAP)
				{
					// Empty key concepts give a view limited to P_ID -1. The warning is logged
					// only when the profile is neither enskild nor system.
					if (CheckEmptyNyckelBegrepp(isAP))
					{
						// Tomma nyckelbegrepp för normalbehörigheter?
						if (!IsEnskildAnvandare && !IsSystemAnvandare)
							AnvandarProfil.Anvandare.Foretag.Main.ForwardOnWarn("PersonProfil {0} ({1}) med Användarprofil {2} ({3}) på företag {4} ({5}) har tomma värden.",
								null, Namn, LopNrPersonProfil, AnvandarProfil.Namn, AnvandarProfil.LopNrAnvProfil, AnvandarProfil.Anvandare.Foretag.Namn, FtgNr);

						BuildSimpleView(this.AnvandarProfil.Anvandare.Foretag.Main, true, true, FtgNr, -1, lVyName, sql);
					}
					else if (!BuildBaseViewStoredProc(isAP))
					{
						// Without base views, the view is company-wide with P_ID -1 when all
						// profiles are EndastEntre or no detail rows exist. Otherwise it covers
						// the whole company through the name-only overload.
						if (DetailsOrNoRestrictionsForAnyProfile(isAP) || this.HasEmptyDetaljVarden)
						{
							BuildSimpleView(this.AnvandarProfil.Anvandare.Foretag.Main, true, true, FtgNr, -1, lVyName, sql);
						}
						else
						{
							BuildViewStoredProc(isAP, lVyName, sql);
						}
						
					}
					else
					{
						// Base views exist, so the final view joins view 1 in both branches.
						if (BuildBaseViewStoredProc(isAP) && IsSystemAnvandare)
						{
							BuildViewStoredProc(isAP, lVyName, lBaseTableElement, sql);
						}
						else
						{
							BuildViewStoredProc(isAP, lVyName, lBaseTableElement, sql);
						}
					}
				}
				else
				{
					// Mixed normal-and-enskild profile in AP mode, where base views are not built.
					if (DetailsOrNoRestrictionsForAnyProfile(isAP) || this.HasEmptyDetaljVarden)
					{
						BuildSimpleView(this.AnvandarProfil.Anvandare.Foretag.Main, true, true, FtgNr, -1, lVyName, sql);
					}
					else
					{
						BuildViewStoredProc(isAP, lVyName, sql);
					}
				}

				
			}
			else
			{
				BuildViewStoredProc(isAP, lVyName, sql);
			}

			// The debug line is logged even when createVYone is false and nothing runs. On failure
			// the error log carries the full SQL before the exception is rethrown.
			try
			{
				this.AnvandarProfil.Anvandare.Foretag.Main.ForwardOnDebug("Skapar vy [{0}]", lVyName);
				if (createVYone)
				{
					Utils.ExecuteQuery(this.AnvandarProfil.Anvandare.Foretag.Main, sql);
				}
			}
			catch (Exception ex)
			{
				this.AnvandarProfil.Anvandare.Foretag.Main.ForwardOnError("Fel vid CreateView.{0}{1}", ex, Environment.NewLine, sql.ToString());
				throw ex;
			}

			// True means SQL was built, whether or not it was executed.
			return true;
		}
		/// <summary>
		/// Hämtar en boolesk uppgift som besvarar frågan vad som hanteras med normal behörighet på aktuell personprofil.
		/// </summary>
		public bool HasNormalBehorighet
		{
			get
			{ return this.Typ == 'N'; }
		}
		/// <summary>
		/// Hämtar booleskt svar på om en användare har upplagd både enskild och normal behörighet.
		/// </summary>
		public bool HasBothNormalAndEnskildBehorighet
		{
			// True for a type 'E' profile whose user has more than one user profile.
			get
			{ return IsEnskildAnvandare && !IsOnlyEnskild; }
		}
		/// <summary>
		/// Hämtar en boolesk uppgift som besvarar ifall aktuell personprofil är systemanropsgrupp.
		/// </summary>
		public bool HasFullBehorighet
		{
			get
			{ return LopNrPersonProfil == 1 && Typ == 'S'; }
		}
		/// <summary>
		/// Hämtar en boolesk uppgift som besvarar ifall aktuell personprofil enbart är enskild åtkomst.
		/// </summary>
		public bool IsOnlyEnskild
		{
			get
			{ return (this.AnvandarProfil.Anvandare.AnvandarProfiler.Count == 1) && IsEnskildAnvandare; }

		}
		/// <summary>
		/// Hämtar en boolesk uppgift som besvarar ifall aktuell personprofil har enskild behörighet.
		/// </summary>
		public bool IsEnskildAnvandare
		{
			get
			{ return this.Typ == 'E'; }
		}

		/// <summary>
		/// Hämtar en boolesk uppgift som besvarar ifall aktuell användare är systemanvändare.
		/// </summary>
		public bool IsSystemAnvandare
		{
			get { return this.Typ == 'S'; }
		}


		private List<LonkansligtDetaljer> SelectByBehorighet(CydemexBehorighetsTyp selectBehorighet)
		{
			// Keeps the detail rows whose permission level equals the one asked for.
			return this.Detaljer.FindAll(delegate(LonkansligtDetaljer item) { return item.Behorighet == selectBehorighet; });
		}

		/// <summary>
		/// Emits one condition for a key concept. RefKolumn is used unless it is blank after
		/// trimming, in which case RefKlartext is used. Lista compares only against Min, and
		/// every other type uses BETWEEN Min AND Max.
		/// </summary>
		private void AppendDetailsQuery(System.Text.StringBuilder sql, NyckelBegrepp item, Intervall value)
		{
			try
			{

				// Trim needs a non-null RefKolumn. LoadNyckel maps a database NULL to an empty
				// string, which makes RefKlartext the column used.
				string refColumn = (item.RefKolumn.Trim() == String.Empty ? item.RefKlartext : item.RefKolumn);

				switch (item.Typ)
				{
					case CydemexNyckelBegreppsTyp.Lista:
						sql.AppendFormat("{0} = {1}", refColumn, item.FormatValue(value.Min, item));
						break;

					default:
						sql.AppendFormat("{0} BETWEEN {1} AND {2}", refColumn, item.FormatValue(value.Min, item), item.FormatValue(value.Max, item));
						break;
				}
			}
			catch (Exception x)
			{
				System.Console.WriteLine(x.Message);
			}
		}

		private void AppendDetailsQuery(System.Text.StringBuilder sql, List<LonkansligtDetaljer> list, CydemexBehorighetsTyp behorighet)
		{
			// One SELECT per permission level. X holds the level as an integer from
			// CydemexBehorighetToInt, so view 1's max(X) can choose between levels.
			sql.AppendFormat("SELECT {0},{3} AS X FROM {1} WHERE FTG_NR={2}{4}",
				Utils.GetBaseTableFields(),
				"BA_FTG_PERS",
				FtgNr,
				Utils.CydemexBehorighetToInt(behorighet),
				Environment.NewLine);

			sql.AppendLine("AND ");
			sql.AppendLine("(");

			// In detailed mode each detail row becomes one parenthesised group. Within a group,
			// concept j is ANDed with interval Kolumner[j], and the groups are ORed. This relies
			// on the key having no more concepts than a row has intervals, which is ten when
			// loaded from the database. Example: two rows over two concepts give "(a AND
			// b)\nOR\n(a AND b)\n)".
			if (this.Nyckel.ParentProfil.Behorighet == CydemexBehorighetsTyp.Detaljerad)
			{
				for (int i = 0; i < list.Count; i++)
				{
					sql.Append("(");
					for (int j = 0; j < this.Nyckel.NyckelBegrepp.Count; j++)
					{
						NyckelBegrepp nb = this.Nyckel.NyckelBegrepp[j];
						Intervall value = list[i].Kolumner[j];

						AppendDetailsQuery(sql, nb, value);

						sql.Append(" AND ");
					}
					// Strips the trailing " AND " left by the inner loop (5 characters).
					sql.Remove(sql.Length - " AND ".Length, " AND ".Length);
					sql.AppendLine(")");
					sql.AppendLine("OR");
				}
				// Removes 4 characters, meaning "OR" plus a two-character newline such as "\r\n".
				// The text is used only when the list is non-empty.
				sql.Remove(sql.Length - 4, 4);
			}
			else
			{
				sql.Append("(");
				foreach (NyckelBegrepp nb in this.Nyckel.NyckelBegrepp)
				{
					// Outside detailed mode, each concept's own ToString text serves as its
					// condition.
					sql.Append(nb.ToString());
					sql.Append(" AND ");
				}
				sql.Remove(sql.Length - " AND ".Length, " AND ".Length);

				sql.AppendLine(")");
			}

			sql.Append(")");
		}

		private void DetaljViewStoredProcedure(string union, System.Text.StringBuilder sql)
		{
			// Only Las, Skriv and Ingen rows are selected, and each group is de-duplicated before
			// its SELECT is built.
			List<LonkansligtDetaljer> lNormalDetaljList = this.SelectByBehorighet(CydemexBehorighetsTyp.Las);
			List<LonkansligtDetaljer> lSkrivDetaljList = this.SelectByBehorighet(CydemexBehorighetsTyp.Skriv);
			List<LonkansligtDetaljer> lIngenDetaljList = this.SelectByBehorighet(CydemexBehorighetsTyp.Ingen);

			System.Text.StringBuilder lNormalSql = new System.Text.StringBuilder();
			System.Text.StringBuilder lSkrivSql = new System.Text.StringBuilder();
			System.Text.StringBuilder lIngenSql = new System.Text.StringBuilder();

			lNormalDetaljList = Utils.RemoveDuplicates(lNormalDetaljList);
			lSkrivDetaljList = Utils.RemoveDuplicates(lSkrivDetaljList);
			lIngenDetaljList = Utils.RemoveDuplicates(lIngenDetaljList);


			AppendDetailsQuery(lNormalSql, lNormalDetaljList, CydemexBehorighetsTyp.Las);
			AppendDetailsQuery(lSkrivSql, lSkrivDetaljList, CydemexBehorighetsTyp.Skriv);
			AppendDetailsQuery(lIngenSql, lIngenDetaljList, CydemexBehorighetsTyp.Ingen);

			// The UNION keyword is skipped before the first block unless the builder already
			// starts with SELECT. Example: in non-AP mode a second detailed profile appends to the
			// shared lDetalj, which already begins with SELECT, so its first block is preceded by
			// the UNION.
			bool firstChar = (!sql.ToString().StartsWith("SELECT", StringComparison.CurrentCultureIgnoreCase));
			// Blocks are appended in the order Ingen, Las, Skriv, and only for levels that have
			// rows.
			if (lIngenDetaljList.Count > 0)
			{
				if (firstChar)
					firstChar = false;
				else sql.AppendLine(union);

				sql.AppendLine(lIngenSql.ToString());
			}
			if (lNormalDetaljList.Count > 0)
			{
				if (firstChar)
					firstChar = false;
				else sql.AppendLine(union);

				sql.AppendLine(lNormalSql.ToString());
			}
			if (lSkrivDetaljList.Count > 0)
			{
				if (firstChar)
					firstChar = false;
				else sql.AppendLine(union);

				sql.AppendLine(lSkrivSql.ToString());
			}
		}

        /// <summary>
        /// True when any concept of a non-enskild, non-system profile is empty, or when the user
        /// has a normal profile but none of its concepts were collected. A single system profile
        /// returns false at once. Example: a non-AP call with profiles 'N' (one empty concept) and
        /// 'E' collects only the 'N' concepts and returns true.
        /// </summary>
        bool CheckEmptyNyckelBegrepp(bool isAP)
		{
			List<NyckelBegrepp> lList = new List<NyckelBegrepp>();
			List<AnvandarProfil> lAnvandarProfiler = new List<AnvandarProfil>();

			if (isAP)
			{
				lAnvandarProfiler.Add(AnvandarProfil);
			}
			else
			{
				lAnvandarProfiler = AnvandarProfil.Anvandare.AnvandarProfiler;
			}

			if (lAnvandarProfiler.Count == 1)
			{
				if (lAnvandarProfiler[0].PersonProfil.IsSystemAnvandare)
				{
					return false;
				}
			}

			// Alla nyckelbegrepp som icke är från enskild eller systemanvändare.
			foreach (AnvandarProfil anv in lAnvandarProfiler)
			{
				if ((!anv.PersonProfil.IsEnskildAnvandare) && (!anv.PersonProfil.IsSystemAnvandare))
				{
					lList.AddRange(anv.PersonProfil.Nyckel.NyckelBegrepp);
				}
			}

			if ((AnvandarProfil.Anvandare.HarNormalPersProfil()) && (lList.Count == 0))
			{
				return true;
			}

			List<NyckelBegrepp> lEmptyList = lList.FindAll(delegate(NyckelBegrepp item) { return item.IsEmpty; });

			return (lEmptyList.Count > 0);
		}

		private void TypeViewStoredProc(System.Text.StringBuilder sql, List<NyckelBegrepp> list, CydemexBehorighetsTyp behorighet)
		{
			// The SELECT line is written first. An all-empty or empty list returns right after it,
			// leaving a select over the whole company with no concept filter.
			sql.AppendFormat("SELECT {0},{3} AS X FROM {1} WHERE FTG_NR={2}{4}",
				Utils.GetBaseTableFields(),
				"BA_FTG_PERS",
				FtgNr,
				Utils.CydemexBehorighetToInt(behorighet),
				Environment.NewLine);

			if (list.TrueForAll(delegate(NyckelBegrepp item) { return item.IsEmpty; }))
				return;

			if (list.Count == 0)
				return;

			// Sorting first fixes the order of conditions inside each key group.
			list.Sort();

			Dictionary<Nyckel, List<NyckelBegrepp>> lTbl = new Dictionary<Nyckel, List<NyckelBegrepp>>();

			// Groups concepts by their ParentNyckel and skips a concept already present in its
			// group.
			foreach (NyckelBegrepp item in list)
			{
				Nyckel lNyckel = item.ParentNyckel;

				if (!lTbl.ContainsKey(lNyckel))
				{
					List<NyckelBegrepp> lNyckelList = new List<NyckelBegrepp>();
					lNyckelList.Add(item);
					lTbl.Add(lNyckel, lNyckelList);
				}
				else
				{
					List<NyckelBegrepp> lNyckelList = null;

					if (lTbl.TryGetValue(lNyckel, out lNyckelList))
					{
						if (!lNyckelList.Contains(item))
						{
							lNyckelList.Add(item);
						}
					}
				}
			}

			StringBuilder lCurNyckel;

			List<string> bList = new List<string>();

			foreach (KeyValuePair<Nyckel, List<NyckelBegrepp>> kvp in lTbl)
			{
				lCurNyckel = new StringBuilder();
				lCurNyckel.Append("(");
				foreach (NyckelBegrepp nb in kvp.Value)
				{
					if (!nb.IsEmpty)
					{
						lCurNyckel.Append(nb.ToString());
						lCurNyckel.Append(" AND ");
					}
				}

				// Drops the trailing " AND " (5 characters). A group whose concepts are all empty
				// stays "()" and is skipped by the length check below.
				if (lCurNyckel.Length > 1)
				{
					lCurNyckel.Remove(lCurNyckel.Length - 5, 5);
				}

				lCurNyckel.Append(")");

				if (lCurNyckel.Length > 2)
				{
					bList.Add(lCurNyckel.ToString());
				}
			}

			sql.AppendLine("AND ");
			sql.AppendLine("(");

			// A single group loses its outer parentheses. Several groups are sorted as strings and
			// ORed, and the last " OR " line, including its newline, is removed.
			if (bList.Count == 1) {
				string tmpStr = bList[0];
				tmpStr = tmpStr.Remove(0,1);
				tmpStr = tmpStr.Remove(tmpStr.Length - 1,1);
				sql.AppendLine(tmpStr);
			} else {
				bList.Sort();
				foreach (string lStrItem in bList) {
					sql.AppendLine(lStrItem);
					sql.AppendLine(" OR ");
				}
				sql.Remove(sql.Length - (4 + Environment.NewLine.Length), 4 + Environment.NewLine.Length);
			}

			sql.AppendLine(")");
		}


		/// <summary>
		/// Collects the concepts of every included profile that is neither 'E' nor 'S', split by
		/// that profile's level. A detailed profile adds its own SQL to lDetalj instead. Example:
		/// one Las profile and one Skriv profile give "SELECT ...,&lt;Las&gt; AS X ... UNION SELECT
		/// ...,&lt;Skriv&gt; AS X ...". A row that matches both appears twice, and view 1 keeps the
		/// larger X.
		/// </summary>
		private void BuildProfileViewQuery(string union, System.Text.StringBuilder sql, bool isAP)
		{
			System.Text.StringBuilder lNormal = new System.Text.StringBuilder();
			System.Text.StringBuilder lUpdate = new System.Text.StringBuilder();
			System.Text.StringBuilder lNoOper = new System.Text.StringBuilder();
			System.Text.StringBuilder lDetalj = new System.Text.StringBuilder();

			List<NyckelBegrepp> lNormalAcl = new List<NyckelBegrepp>();
			List<NyckelBegrepp> lUpdateAcl = new List<NyckelBegrepp>();
			List<NyckelBegrepp> lNoAcl = new List<NyckelBegrepp>();

			List<AnvandarProfil> lAnvandarProfiler = new List<AnvandarProfil>();
			bool aclHasDetaljs = false;

			if (isAP)
			{
				lAnvandarProfiler.Add(AnvandarProfil);
			}
			else
			{
				lAnvandarProfiler = AnvandarProfil.Anvandare.AnvandarProfiler;
			}
			
			foreach (AnvandarProfil anv in lAnvandarProfiler)
			{
				// Mirrors the skip in BuildBaseViewStoredProc so both methods count the same
				// profiles.
				bool skipFormerBase = (anv.EndastEntre && !isAP);

				if ((anv.PersonProfil.Typ != 'E') && (anv.PersonProfil.Typ != 'S') && !skipFormerBase)
				{
					if (anv.PersonProfil.Behorighet == CydemexBehorighetsTyp.Las)
					{
						lNormalAcl.AddRange(anv.PersonProfil.Nyckel.NyckelBegrepp);
					}
					else if (anv.PersonProfil.Behorighet == CydemexBehorighetsTyp.Skriv)
					{
						lUpdateAcl.AddRange(anv.PersonProfil.Nyckel.NyckelBegrepp);
					}
					else if (anv.PersonProfil.Behorighet == CydemexBehorighetsTyp.Ingen)
					{
						lNoAcl.AddRange(anv.PersonProfil.Nyckel.NyckelBegrepp);
					}
					else if (anv.PersonProfil.Behorighet == CydemexBehorighetsTyp.Detaljerad)
					{
						anv.PersonProfil.DetaljViewStoredProcedure(union, lDetalj);
						aclHasDetaljs = true;
					}
				}
			}

			lNormalAcl = Utils.RemoveDuplicates(lNormalAcl);
			lUpdateAcl = Utils.RemoveDuplicates(lUpdateAcl);
			lNoAcl = Utils.RemoveDuplicates(lNoAcl);

			TypeViewStoredProc(lNormal, lNormalAcl, CydemexBehorighetsTyp.Las);
			TypeViewStoredProc(lUpdate, lUpdateAcl, CydemexBehorighetsTyp.Skriv);
			TypeViewStoredProc(lNoOper, lNoAcl, CydemexBehorighetsTyp.Ingen);

			// The first appended block needs no separator, since sql holds either nothing or
			// "CREATE VIEW ... AS".
			bool firstChar = true;

			if (lNoAcl.Count > 0)
			{
				if (firstChar)
					firstChar = false;
				else sql.AppendLine(union);

				sql.AppendLine(lNoOper.ToString());
			}
			if (lNormalAcl.Count > 0)
			{
				if (firstChar)
					firstChar = false;
				else sql.AppendLine(union);

				sql.AppendLine(lNormal.ToString());
			}
			if (lUpdateAcl.Count > 0)
			{
				if (firstChar)
					firstChar = false;
				else sql.AppendLine(union);

				sql.AppendLine(lUpdate.ToString());
			}

			if (aclHasDetaljs)
			{
				if (firstChar)
					firstChar = false;
				else sql.AppendLine(union);

				sql.AppendLine(lDetalj.ToString());
			}
		}

		private void BuildViewStoredProc(bool isAP)
		{
			// Creates and executes view 0 at once. Its body is the union from the dispatcher
			// below, under the base-table column list plus X.
			string lVyName = isAP ? Utils.GetVyName(this.FtgNr, this.LopNrAnv, LopNrAnvGrp, CydemexVyTyp.AnvVyAP0) : Utils.GetVyName(this.FtgNr, this.LopNrAnv, CydemexVyTyp.AnvVy0);
			StringBuilder lSql = new StringBuilder();

			lSql.AppendFormat("CREATE VIEW {0} ({1},X) AS{2}", lVyName, Utils.GetBaseTableFields(), Environment.NewLine);
			this.BuildViewStoredProc("UNION", lSql, isAP);

			try
			{
				this.AnvandarProfil.Anvandare.Foretag.Main.ForwardOnDebug("Skapar vy [{0}]", lVyName);
				Utils.ExecuteQuery(this.AnvandarProfil.Anvandare.Foretag.Main, lSql);
			}
			catch (Exception ex)
			{
				this.AnvandarProfil.Anvandare.Foretag.Main.ForwardOnError("Fel vid CreateView0.{0}{1}", ex, Environment.NewLine, lSql.ToString());
				throw ex;
			}
		}



		private void StoredProcForNormalUsers(bool isAP)
		{
			// View 1 reads view 0, so view 0 must already exist. Grouping on every base field
			// collapses duplicate rows and keeps the largest X.
			string lVyName = isAP ? Utils.GetVyName(this.FtgNr, this.LopNrAnv, LopNrAnvGrp, CydemexVyTyp.AnvVyAP1) : Utils.GetVyName(this.FtgNr, this.LopNrAnv, CydemexVyTyp.AnvVy1);
			string lBaseTableViewName = isAP ? Utils.GetVyName(this.FtgNr, this.LopNrAnv, LopNrAnvGrp, CydemexVyTyp.AnvVyAP0) : Utils.GetVyName(this.FtgNr, this.LopNrAnv, CydemexVyTyp.AnvVy0);

			StringBuilder lSql = new StringBuilder();
			lSql.AppendFormat("CREATE VIEW {0} ({1},X) AS SELECT {1},max(X) AS X FROM {2} GROUP BY {1}", lVyName, Utils.GetBaseTableFields(), lBaseTableViewName);

			try
			{
				this.AnvandarProfil.Anvandare.Foretag.Main.ForwardOnDebug("Skapar vy [{0}]", lVyName);
				Utils.ExecuteQuery(this.AnvandarProfil.Anvandare.Foretag.Main, lSql);
			}
			catch (Exception ex)
			{
				this.AnvandarProfil.Anvandare.Foretag.Main.ForwardOnError("Fel vid CreateView1.{0}{1}", ex, Environment.NewLine, lSql.ToString());
				throw ex;
			}
		}

		private static void AppendNyckelQuery(StringBuilder sql)
		{
			// Joins the profile-to-key link, the key and its concepts for @lopNrPP. The result has
			// one row per concept, with the key number and name repeated on each.
			sql.AppendFormat("SELECT    {0}", Environment.NewLine);
			sql.AppendFormat(" BPN.LOP_NR_NYCKEL,    {0}", Environment.NewLine);
			sql.AppendFormat(" BN.NAMN,    {0}", Environment.NewLine);
			sql.AppendFormat(" BPN.TYP,    {0}", Environment.NewLine);
			sql.AppendFormat(" BNB.LOP_NR_NYCKELBEGREPP,    {0}", Environment.NewLine);
			sql.AppendFormat(" BNB.KLARTEXT,    {0}", Environment.NewLine);
			sql.AppendFormat(" BNB.REF_TABELL,    {0}", Environment.NewLine);
			sql.AppendFormat(" BNB.REF_KOLUMN,    {0}", Environment.NewLine);
			sql.AppendFormat(" BNB.REG_NR_KOLUMN,    {0}", Environment.NewLine);
			sql.AppendFormat(" BNB.REF_KLARTEXT,    {0}", Environment.NewLine);
			sql.AppendFormat(" BNB.REF_EXT,    {0}", Environment.NewLine);
			sql.AppendFormat(" BNB.TYP AS DATATYP,   {0}", Environment.NewLine);
			sql.AppendFormat(" BNB.ACL_TYP AS DATATYPACL   {0}", Environment.NewLine);
			sql.AppendFormat("FROM{0}", Environment.NewLine);
			sql.AppendFormat(" alwar.BA_PERSONPROFIL_NYCKEL BPN,    {0}", Environment.NewLine);
			sql.AppendFormat(" alwar.BA_NYCKEL BN,   {0}", Environment.NewLine);
			sql.AppendFormat(" alwar.BA_NYCKELBEGREPP BNB   {0}", Environment.NewLine);
			sql.AppendFormat("WHERE{0}", Environment.NewLine);
			sql.AppendFormat(" BPN.LOP_NR_PERSONPROFIL = @lopNrPP AND{0}", Environment.NewLine);
			sql.AppendFormat(" BN.LOP_NR_NYCKEL = BPN.LOP_NR_NYCKEL AND{0}", Environment.NewLine);
			sql.AppendFormat(" BPN.LOP_NR_NYCKELBEGREPP = BNB.LOP_NR_NYCKELBEGREPP");
		}

		/// <summary>
		/// Metoden laddar in information för nycklar som hanteras i aktuell del.
		/// I klassen laddas egenskaper som t.ex. CaseSensitivity och FormatText 
		/// in med hjälp av ytterligare en query.
		/// </summary>
		public void LoadNyckel()
		{
			// Replaces any earlier Nyckel. Every row rewrites the key number and name, so the last
			// row's values remain. With no rows the key has no concepts and its number and name
			// stay unset.
			System.Text.StringBuilder lNyckelSql = new StringBuilder();

			AppendNyckelQuery(lNyckelSql);

			using (System.Data.IDbCommand lCmd = Utils.GetNewCommand(this.AnvandarProfil.Anvandare.Foretag.Main, lNyckelSql.ToString()))
			{
				lCmd.Parameters.Add(new SqlParameter("@lopNrPP", LopNrPersonProfil));

				using (System.Data.IDataReader dr = lCmd.ExecuteReader())
				{
					mNyckel = new Nyckel(this);
					try
					{

                    while (dr.Read())
                    {
                        mNyckel.LopNrNyckel = dr.GetInt32(dr.GetOrdinal("LOP_NR_NYCKEL"));
                        mNyckel.Namn = dr.GetString(dr.GetOrdinal("NAMN"));

						NyckelBegrepp lNyckelBegrepp = new NyckelBegrepp(this.mNyckel);
						lNyckelBegrepp.LopNrNyckelBegrepp = dr.GetInt32(dr.GetOrdinal("LOP_NR_NYCKELBEGREPP"));
						lNyckelBegrepp.Klartext = dr.GetString(dr.GetOrdinal("KLARTEXT"));
						lNyckelBegrepp.RefTabell = dr.GetString(dr.GetOrdinal("REF_TABELL"));

						// REF_KOLUMN, REG_NR_KOLUMN and REF_EXT turn NULL into empty strings. The
						// other string columns are read directly and throw on NULL. DATATYP must
						// hold exactly one character for Convert.ToChar.
						lNyckelBegrepp.RefKolumn = (dr.IsDBNull(dr.GetOrdinal("REF_KOLUMN")) ? string.Empty : dr.GetString(dr.GetOrdinal("REF_KOLUMN")));
						lNyckelBegrepp.RefKlartext = dr.GetString(dr.GetOrdinal("REF_KLARTEXT"));
						lNyckelBegrepp.RegNrKolumn = (dr.IsDBNull(dr.GetOrdinal("REG_NR_KOLUMN")) ? string.Empty : dr.GetString(dr.GetOrdinal("REG_NR_KOLUMN")));

						lNyckelBegrepp.RefExt = (dr.IsDBNull(dr.GetOrdinal("REF_EXT")) ? string.Empty : dr.GetString(dr.GetOrdinal("REF_EXT")));
						lNyckelBegrepp.DataTyp = Convert.ToChar(dr.GetString(dr.GetOrdinal("DATATYP")));
						lNyckelBegrepp.DataTypAcl = dr.GetInt32(dr.GetOrdinal("DATATYPACL"));

						// A NULL concept type defaults to Lista, which AppendDetailsQuery compares
						// by equality against Min.
						if (dr.IsDBNull(dr.GetOrdinal("TYP")))
						{
							lNyckelBegrepp.Typ = CydemexNyckelBegreppsTyp.Lista;
						}
						else
						{
							lNyckelBegrepp.Typ = Utils.IntToCydemexNyckelBegreppsTyp(dr.GetInt32(dr.GetOrdinal("TYP")));
						}
						
						this.Nyckel.NyckelBegrepp.Add(lNyckelBegrepp);
					}
				}
				catch (Exception ex)
				{
					this.AnvandarProfil.Anvandare.Foretag.Main.ForwardOnError("Fel vid inläsning av nycklar.", ex);
					throw ex;
				}
			}
			}

			// Runs after the reader and command are disposed, once every concept row has been
			// added.
			foreach (NyckelBegrepp lNyckelBegrepp in this.Nyckel.NyckelBegrepp)
			{
				lNyckelBegrepp.LoadValues();
			}

			// Detail rows are loaded only for Detaljerad profiles, the only ones whose view SQL
			// reads Detaljer.
			if (this.Behorighet == CydemexBehorighetsTyp.Detaljerad)
			{
				this.PersonDetailsQueryInitializer();
			}
		}

		private void PersonDetailsQueryInitializer()
		{
			// Reads the profile's rows from BA_PERSONPROFIL_LONKANSLIGT: one permission level and
			// ten KOLMIN/KOLMAX pairs per row. The LOP_NR_PERSONPROFIL column is selected but not
			// read.
			System.Text.StringBuilder lDetailedSql = new StringBuilder();

			lDetailedSql.AppendFormat("SELECT [LOP_NR_LONKANSLIGT]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[LOP_NR_PERSONPROFIL]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMIN1]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMAX1]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMIN2]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMAX2]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMIN3]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMAX3]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMIN4]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMAX4]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMIN5]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMAX5]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMIN6]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMAX6]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMIN7]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMAX7]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMIN8]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMAX8]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMIN9]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMAX9]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMIN10]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[KOLMAX10]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("      ,[BEHORIGHET]{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("  FROM BA_PERSONPROFIL_LONKANSLIGT{0}", Environment.NewLine);
			lDetailedSql.AppendFormat("  WHERE LOP_NR_PERSONPROFIL = @lopNrPP{0}", Environment.NewLine);

			try
			{
				using (System.Data.IDbCommand lCmd = Utils.GetNewCommand(this.AnvandarProfil.Anvandare.Foretag.Main, lDetailedSql.ToString()))
				{
					lCmd.Parameters.Add(new SqlParameter("lopNrPP", LopNrPersonProfil));

					using (System.Data.IDataReader dr = lCmd.ExecuteReader())
					{
						while (dr.Read())
						{
							LonkansligtDetaljer lDetalj = new LonkansligtDetaljer(this);
							lDetalj.LopNrLonKansligt = dr.GetInt32(dr.GetOrdinal("LOP_NR_LONKANSLIGT"));
							lDetalj.Behorighet = Utils.IntToCydemexBehorighet(dr.GetInt32(dr.GetOrdinal("BEHORIGHET")));

							for (int i = 1; i <= 10; i++)
							{
								int lMinPos = dr.GetOrdinal("KOLMIN" + i);
								int lMaxPos = dr.GetOrdinal("KOLMAX" + i);

								string lMinValue = String.Empty;
								string lMaxValue = String.Empty;

								// NULL bounds become empty strings, so both values are non-null
								// and every row gets all ten intervals, in column order 1 to 10.
								if (!dr.IsDBNull(lMinPos))
								{
									lMinValue = dr.GetString(lMinPos);
								}
								if (!dr.IsDBNull(lMaxPos))
								{
									lMaxValue = dr.GetString(lMaxPos);
								}

								if (lMinValue != null || lMaxValue != null)
								{
									Intervall lVal = new Intervall(lMinValue, lMaxValue);
									lDetalj.Kolumner.Add(lVal);
								}
							}
							this.Detaljer.Add(lDetalj);
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.AnvandarProfil.Anvandare.Foretag.Main.ForwardOnError("Fel vid inläsning av detaljer.", ex);
				throw ex;
			}
		}

		/// <summary>
		/// A detailed profile builds from its own detail rows only, and isAP plays no part. Other
		/// profiles combine the concepts of the profiles chosen by isAP.
		/// </summary>
		private void BuildViewStoredProc(string union, System.Text.StringBuilder sql, bool isAP)
		{
			if (Behorighet == CydemexBehorighetsTyp.Detaljerad)
			{
				this.DetaljViewStoredProcedure(union, sql);
			}
			else
			{
				this.BuildProfileViewQuery(union, sql, isAP);
			}
		}

		private string GetViewCreationCode(bool isAP)
		{
			System.Text.StringBuilder lInner = new StringBuilder();

			this.BuildViewStoredProc("UNION", lInner, isAP);

			// Wraps the union in a derived table VIEW_0 grouped with max(X). This yields the same
			// rows as view 1 as a single query, without creating any view.
			string viewQuery = String.Format("SELECT {0},max(X) AS X FROM ({1}) VIEW_0 GROUP BY {0}",
				Utils.GetBaseTableFields(),
				lInner.ToString());

			return viewQuery;
		}
	}
}
