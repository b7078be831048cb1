using Lordaren.Core.Data;
using Lordaren.InfraElevage.Process.Entities;
using Lordaren.InfraElevage.Process.Repositories;
using Lordaren.InfraElevage.Process.StrongIds;
using GallaTor.Data;
using GallaTor.Data.SqlServer;
using GallaTor.Domain.Authorization.StrongIds;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Lordaren.InfraElevage.Data.Migrations;

/// <summary>
/// Upgrades schema 4 to 5: creates the job schedule table and the job-type status view, registers
/// the JobScheduler application, then inserts default schedules inside the commit transaction.
/// </summary>
class Migrate0004To0005(IServiceProvider serviceProvider) :
	BaseSqlServerDapperUpdater(LordarenDatabases.InfraElevage, serviceProvider) {
	/// <summary>
	/// Resolved in FillSqlCommandsAsync and used later in ExecuteCodeBeforeCommit, so FillSqlCommandsAsync
	/// must run first.
	/// </summary>
	private IJobSchedulesRepository _jobSchedulesRepository;
	private IHostEnvironment        _env;
	private UserId                  _systemUser;

#region Members
	/// <summary>
	/// Returns a task that the caller awaits before it runs the enqueued commands, so an exception
	/// raised here rolls the step back.
	/// </summary>
	protected override async Task FillSqlCommandsAsync(CancellationToken cancellationToken = default) {
		_jobSchedulesRepository = ServiceProvider.GetRequiredService<IJobSchedulesRepository>();
		_env                    = ServiceProvider.GetRequiredService<IHostEnvironment>();

		// One timestamp shared by every user-tracking default set in this migration.
		DateTime dt = DateTime.Now;

		/*
		 * Obtention du Id du user système.
		 */
		// ExecuteScalarAsync<int> gives 0 when no 'system' login exists, so the tracking columns
		// and inserts would then carry user 0.
		_systemUser = new UserId(await DB.ExecuteScalarAsync<int>("SELECT Id FROM auth.USERS WHERE Login='system';"));

		// The table must exist before the view's dependencies and the default schedule inserts
		// run.
		Create_JOB_SCHEDULES(_systemUser, dt);
		Create_V_JOB_TYPES_INFO();

		// Ajout de la nouvelle application
		Enqueue("INSERT INTO auth.APPLICATIONS (Nom, Code) VALUES('JobScheduler', 'JSCHEDULER');");
	}
#endregion

	/// <summary>
	/// Runs inside the upgrade transaction; returning false stops at the first failed insert and
	/// the remaining schedules are not attempted.
	/// </summary>
	protected override bool ExecuteCodeBeforeCommit(DapperDBWorker db) {
		// Ajout des programmations d'execution des différents jobs
#region Default schedules
		var mail = "jobs@scheduler.example";
		// Defaults apply to test and development hosts: active schedules with debug logging.
		var active = true;
		var logLevel = LogLevel.Debug;

		// Job type ids must already exist in process.JOB_TYPES, since JOB_SCHEDULES_fk references
		// them.
		var synthAlsace = new JobTypeId(111);
		var octagriDiff = new JobTypeId(101);
		var octagriFull = new JobTypeId(102);

		// Environments whose name contains "Lordaren" use the office mailbox and start with
		// schedules disabled.
		if (_env.EnvironmentName.Contains("Lordaren")) {
			mail   = "jobs@office.example";
			active = false;
		}
		// Any environment that is neither a "Test" one nor "Development" gets Information logging
		// and disabled schedules, e.g. "Production".
		if ((!_env.EnvironmentName.Contains("Test")) && (_env.EnvironmentName != "Development")) {
			logLevel = LogLevel.Information;
			active   = false;
		}

		// Cron fields are second, minute, hour, day of month, month, day of week;
		// "0","30","23",...,"MON" fires Mondays at 23:30:00. Options "P1".."P7" tag each weekday
		// reload.
		List<JobSchedule> listSchedules = [
			// 23h30 du lundi soir
			JobSchedule.Create(active, synthAlsace, logLevel, "P1", mail, mail, "0", "30", "23", "*", "*", "MON",
				"Rechargement ARSOE du lundi soir (P1)."),
			// 23h30 du mardi soir
			JobSchedule.Create(active, synthAlsace, logLevel, "P2", mail, mail, "0", "30", "23", "*", "*", "TUE",
				"Rechargement ARSOE du mardi soir (P2)."),
			// 23h30 du mercredi soir
			JobSchedule.Create(active, synthAlsace, logLevel, "P3", mail, mail, "0", "30", "23", "*", "*", "WED",
				"Rechargement ARSOE du mercredi soir (P3)."),
			// 23h30 du jeudi soir
			JobSchedule.Create(active, synthAlsace, logLevel, "P4", mail, mail, "0", "30", "23", "*", "*", "THU",
				"Rechargement ARSOE du jeudi soir (P4)."),
			// 23h30 du vendredi soir
			JobSchedule.Create(active, synthAlsace, logLevel, "P5", mail, mail, "0", "30", "23", "*", "*", "FRI",
				"Rechargement ARSOE du vendredi soir (P5)."),
			// 23h30 du samedi soir
			JobSchedule.Create(active, synthAlsace, logLevel, "P6", mail, mail, "0", "30", "23", "*", "*", "SAT",
				"Rechargement ARSOE du samedi soir (P6)."),
			// 23h30 du dimanche soir
			JobSchedule.Create(active, synthAlsace, logLevel, "P7", mail, mail, "0", "30", "23", "*", "*", "SUN",
				"Rechargement ARSOE du dimanche soir (P7)."),
			// 12h15 du lundi au vendredi
			JobSchedule.Create(active, octagriDiff, logLevel, null, mail, mail, "0", "15", "12", "*", "*", "MON-FRI",
				"Rechargement différentiel d'OCTAGRI (à la pause de midi tous les jours de semaine)."),
			// 18h30 du lundi au vendredi
			JobSchedule.Create(active, octagriDiff, logLevel, null, mail, mail, "0", "30", "18", "*", "*", "MON-FRI",
				"Rechargement différentiel d'OCTAGRI (à la fin de la journée tous les jours de semaine)."),
			// 5h00 le dimanche
			JobSchedule.Create(active, octagriFull, logLevel, null, mail, mail, "0", "0", "5", "*", "*", "SUN",
				"Rechargement complet d'OCTAGRI (une fois par semaine le dimanche)."),
		];

		// Insertion des schedules par défaut de manière synchrone
		foreach (var schedule in listSchedules) {
			// Each insert joins the open transaction, so a failure rolls back this whole step.
			bool inserted = InsertScheduleSynchronously(db, schedule);
			if (! inserted) {
				return false;
			}
		}
#endregion
		return true;
	}

	/// <summary>
	/// Order matters: tracking and row-version columns are added before the rebuild, and the
	/// foreign key is created last, after the rebuild.
	/// </summary>
	private void Create_JOB_SCHEDULES(UserId systemUser, DateTime dt) {
		// TABLE JOB_SCHEDULES
		EnqueueWithInfo("CREATE TABLE process.JOB_SCHEDULES (" + Environment.NewLine +
		                "  Id int IDENTITY(1, 1) NOT NULL," + Environment.NewLine +
		                "  Active bit NOT NULL," + Environment.NewLine +
		                "  JobTypeId int NOT NULL," + Environment.NewLine +
		                "  LogLevel int NOT NULL," + Environment.NewLine +
		                "  Options varchar(250) NULL," + Environment.NewLine +
		                "  MailIfSuccess varchar(250) NULL," + Environment.NewLine +
		                "  MailIfFailure varchar(250) NULL," + Environment.NewLine +
		                "  CronSecond varchar(100) NOT NULL," + Environment.NewLine +
		                "  CronMinute varchar(100) NOT NULL," + Environment.NewLine +
		                "  CronHour varchar(100) NOT NULL," + Environment.NewLine +
		                "  CronDayOfMonth varchar(100) NOT NULL," + Environment.NewLine +
		                "  CronMonth varchar(100) NOT NULL," + Environment.NewLine +
		                "  CronDayOfWeek varchar(100) NOT NULL," + Environment.NewLine +
		                "  Description varchar(1000) COLLATE French_CI_AS NULL," + Environment.NewLine +
		                "  CONSTRAINT JOB_SCHEDULES_pk PRIMARY KEY CLUSTERED (Id)" + Environment.NewLine +
		                "    WITH (" + Environment.NewLine +
		                "      PAD_INDEX = OFF, IGNORE_DUP_KEY = OFF, STATISTICS_NORECOMPUTE = OFF," + Environment.NewLine +
		                "      ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)" + Environment.NewLine +
		                ")" + Environment.NewLine +
		                "ON [PRIMARY]");
		EnqueueAddTableDescription("process", "JOB_SCHEDULES", "Table regroupant les programmations de jobs.");
		EnqueueAddColumnDescription("process", "JOB_SCHEDULES", "Id",
			"Identifiant unique de cette programmation.");
		EnqueueAddColumnDescription("process", "JOB_SCHEDULES", "Active",
			"Indique si la programmation est active ou non.");
		EnqueueAddColumnDescription("process", "JOB_SCHEDULES", "JobTypeId",
			"Identifiant du type de jobs lié à cette programmation.");
		EnqueueAddColumnDescription("process", "JOB_SCHEDULES", "LogLevel",
			"Niveau de log souhaité pour cette programmation.");
		EnqueueAddColumnDescription("process", "JOB_SCHEDULES", "Options",
			"Options complémentaires souhaitées pour cette programmation.");
		EnqueueAddColumnDescription("process", "JOB_SCHEDULES", "MailIfSuccess",
			"Adresses mail des destinataires (séparés par ';') du rapport de fin de traitement sans erreur.");
		EnqueueAddColumnDescription("process", "JOB_SCHEDULES", "MailIfFailure",
			"Adresses mail des destinataires (séparés par ';') du rapport de fin de traitement avec erreur.");
		EnqueueAddColumnDescription("process", "JOB_SCHEDULES", "CronSecond",
			"Partie 'secondes' pour cette programmation (format Cron).");
		EnqueueAddColumnDescription("process", "JOB_SCHEDULES", "CronMinute",
			"Partie 'minutes' pour cette programmation (format Cron).");
		EnqueueAddColumnDescription("process", "JOB_SCHEDULES", "CronHour",
			"Partie 'heures' pour cette programmation (format Cron).");
		EnqueueAddColumnDescription("process", "JOB_SCHEDULES", "CronDayOfMonth",
			"Partie 'jour du mois' pour cette programmation (format Cron).");
		EnqueueAddColumnDescription("process", "JOB_SCHEDULES", "CronMonth",
			"Partie 'mois' pour cette programmation (format Cron).");
		EnqueueAddColumnDescription("process", "JOB_SCHEDULES", "CronDayOfWeek",
			"Partie 'jour de la semaine' pour cette programmation (format Cron).");
		EnqueueAddColumnDescription("process", "JOB_SCHEDULES", "Description",
			"Description pour cette programmation.");
		// Ajouter les colonnes de suivi utilisateur
		EnqueueAddUserTrackingColumns("process", "JOB_SCHEDULES", systemUser, dt);
		// Ajouter la colonne de version de ligne
		EnqueueAddRowVersion("process", "JOB_SCHEDULES");
		// Reconstruction de la table "JOB_SCHEDULES" pour s'assurer que rien n'ait été oublié
		EnqueueRebuildTable("process", "JOB_SCHEDULES");
		// Création de la clé étrangère (JOB_SCHEDULES_fk)
		EnqueueCreateForeignKey("process", "JOB_SCHEDULES", "JOB_SCHEDULES_fk", "JobTypeId",
			"process", "JOB_TYPES", "Id", ForeignKeyAction.Cascade, ForeignKeyAction.Cascade);
	}

	/// <summary>
	/// SCHEMABINDING requires two-part names such as process.JOBS and blocks changes to the
	/// referenced columns while the view exists.
	/// </summary>
	private void Create_V_JOB_TYPES_INFO() {
		EnqueueWithInfo(@"CREATE VIEW process.V_JOB_TYPES_INFO" + Environment.NewLine + @"WITH SCHEMABINDING" + Environment.NewLine +
		                @"AS" + Environment.NewLine +
		                "\tSELECT jt.Id," + Environment.NewLine +
		                "\t       j.Id AS LastCreatedJobId," + Environment.NewLine +
		                "\t       jMax.MaxDtCreation AS LastCreatedJobDate," + Environment.NewLine +
		                "\t       ISNULL(jPending.NbJobs, 0) AS NbJobsPending" + Environment.NewLine +
		                "\tFROM process.JOB_TYPES jt" + Environment.NewLine +
		                "\tLEFT JOIN (/* Sous-requête pour déterminer la date de création du job le plus récent pour ce type de job */" +
		                Environment.NewLine +
		                "\t           SELECT JobTypeId," + Environment.NewLine +
		                "\t                  Max(DtCreation) AS MaxDtCreation" + Environment.NewLine +
		                "\t           FROM process.JOBS" + Environment.NewLine +
		                "\t           GROUP BY JobTypeId) AS jMax" + Environment.NewLine +
		                "\tON (jMax.JobTypeId = jt.Id)" + Environment.NewLine +
		                "\tLEFT JOIN process.JOBS j" + Environment.NewLine +
		                "\tON ((j.JobTypeId = jMax.JobTypeId) AND (j.DtCreation = jMax.MaxDtCreation))" + Environment.NewLine +
		                "\tLEFT JOIN (/* Sous-requête pour déterminer le nombre de jobs non terminés pour ce type de job */" +
		                Environment.NewLine +
		                "\t           SELECT JobTypeId," + Environment.NewLine +
		                "\t                  COUNT(Id) AS NbJobs" + Environment.NewLine +
		                "\t           FROM process.JOBS" + Environment.NewLine +
		                "\t           WHERE (EndTime IS NULL)" + Environment.NewLine +
		                "\t           GROUP BY JobTypeId)AS jPending" + Environment.NewLine +
		                "\tON (jt.Id = jPending.JobTypeId);");
		// Two jobs of one type sharing the latest DtCreation yield two rows for that type; types
		// with no jobs get NULL id and date and 0 pending.
		EnqueueAddViewDescription("process", "V_JOB_TYPES_INFO",
			"Vue regroupant les informations relatives au contexte courant d'un type de job.");
		EnqueueAddViewColumnDescription("process", "V_JOB_TYPES_INFO", "Id",
			"Identifiant unique du type de job.");
		EnqueueAddViewColumnDescription("process", "V_JOB_TYPES_INFO", "LastCreatedJobId",
			"Identifiant unique du dernier job créé pour ce type de job.");
		EnqueueAddViewColumnDescription("process", "V_JOB_TYPES_INFO", "LastCreatedJobDate",
			"Date de création du dernier job créé pour ce type de job.");
		EnqueueAddViewColumnDescription("process", "V_JOB_TYPES_INFO", "NbJobsPending",
			"Nombre de jobs non terminés pour ce type de job.");
	}

	/// <summary>
	/// Insère un schedule de manière synchrone en utilisant le repository avec la connexion externe
	/// </summary>
	/// <param name="db">Instance de connexion à la base de données</param>
	/// <param name="schedule">Schedule à insérer</param>
	/// <returns>True si l'insertion a réussi</returns>
	private bool InsertScheduleSynchronously(DapperDBWorker db, JobSchedule schedule) {
		// Joindre la transaction externe au repository
		_jobSchedulesRepository.JoinExternalTransaction(db);

		try {
			// Exécution synchrone de l'insertion
			return Task.Run(async () => {
				// Task.Run avoids blocking on a captured synchronization context while waiting for the
				// async insert.
				return await _jobSchedulesRepository.InsertAsync(schedule, _systemUser);
			}).GetAwaiter().GetResult();
		} finally {
			// Détacher la transaction externe
			_jobSchedulesRepository.DetachExternalTransaction();
		}
	}
}
