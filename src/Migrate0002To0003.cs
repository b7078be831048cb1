/*
 * Adds to the InfraElevage database a remote schema holding a synonym for the Elevage database's
 * ref.ORGANISME table, then an auth.V_USERS view that joins users to that synonym and counts their
 * roles. The constructor declares the Elevage database as a requirement, and FillSqlCommands
 * queues the schema, the synonym and the view in that order, since the view reads through the
 * synonym.
 */
using GallaTor.Data;
using GallaTor.Data.SqlServer;
using Lordaren.Core.Data;
using System;

namespace Lordaren.InfraElevage.Data.Migrations
{
    /// <summary>
    /// Migrates the database schema from version 0002 to version 0003.
    /// </summary>
    internal class Migrate0002To0003 : BaseSqlServerDapperUpdater
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Migrate0002To0003"/> class.
        /// </summary>
        /// <param name="serviceProvider">Service provider.</param>
        public Migrate0002To0003(IServiceProvider serviceProvider) : base(LordarenDatabases.InfraElevage, serviceProvider)
        {
            // Registers Elevage as a neighbor database requirement with the value 13. The synonym
            // below points into that database.
            this.AddNeighborDbRequirement(LordarenDatabases.Elevage, 13);
        }

        /// <summary>
        /// Fill the sql commands to be executed by this migration.
        /// </summary>
        protected override void FillSqlCommands()
        {
            EnqueueCreateSchema("remote", "dbo");

            Create_Remotes();
            Create_Views();
        }

        private void Create_Remotes()
        {
            // The name is looked up from DBStore at fill time, so the synonym targets whatever
            // name Elevage has in this environment. The view reads it as remote.ref_ORGANISME.
            var elevageDbName = DBStore.DatabaseName(LordarenDatabases.Elevage);
            EnqueueCreateSynonym("remote", elevageDbName, "ref", "ORGANISME");
        }

        private void Create_Views()
        {
            // A CREATE VIEW needs its referenced objects to exist, so this runs after the synonym.
            // The INNER JOIN drops users whose CdOrganisme matches no organisme. The LEFT JOIN
            // keeps users without roles, and because COUNT(ur.RoleId) skips NULLs, such a user
            // appears once with NombreRoles 0.
            EnqueueWithInfo(
                """
                CREATE VIEW auth.V_USERS
                AS
                  SELECT u.Id,
                         u.Active,
                         u.Login,
                         u.Nom,
                         u.Prenom,
                         org.LibelleCourt AS OrganismePrincipal,
                         COUNT(ur.RoleId) AS NombreRoles
                  FROM auth.USERS u
                  INNER JOIN remote.ref_ORGANISME org ON (u.CdOrganisme = org.IdOrganisme)
                  LEFT JOIN auth.USER_ROLES ur ON (u.Id = ur.UserId)
                  GROUP BY u.Id, u.Active, u.Login, u.Nom, u.Prenom, org.LibelleCourt;
                """);

            EnqueueAddViewDescription("auth", "V_USERS", "Vue des utilisateurs qui comporte en plus des informations relatives à l'organisme et aux rôles rattachés.");
        }
    }
}
