// Replacement for GallaTor (not served by any registry): the Enqueue helpers of
// GallaTor.Data.SqlServer.BaseSqlServerDapperUpdater. Each queues one T-SQL batch: identifiers go
// into the text, values go as parameters where T-SQL takes them, a DDL default is a literal.
using System.Globalization;
using GallaTor.Domain.Authorization.StrongIds;

namespace GallaTor.Data.SqlServer;

public abstract partial class BaseSqlServerDapperUpdater
{
  protected void EnqueueCreateSchema(string schema, string owner) =>
    Enqueue($"CREATE SCHEMA {schema} AUTHORIZATION {owner};");

  protected void EnqueueAddTableDescription(string schema, string table, string description) =>
    EnqueueDescription("sp_addextendedproperty", description, schema, "TABLE", table);

  protected void EnqueueAddViewDescription(string schema, string view, string description) =>
    EnqueueDescription("sp_addextendedproperty", description, schema, "VIEW", view);

  protected void EnqueueAddColumnDescription(string schema, string table, string column, string description) =>
    EnqueueDescription("sp_addextendedproperty", description, schema, "TABLE", table, column);

  protected void EnqueueAddViewColumnDescription(string schema, string view, string column, string description) =>
    EnqueueDescription("sp_addextendedproperty", description, schema, "VIEW", view, column);

  protected void EnqueueUpdateColumnDescription(string schema, string table, string column, string description) =>
    EnqueueDescription("sp_updateextendedproperty", description, schema, "TABLE", table, column);

  protected void EnqueueCreateColumn(string schema, string table, string column, string sqlType, bool checkIfNotExists,
    bool nullable = true, string? defaultValue = null)
  {
    string add = $"ALTER TABLE {schema}.{table} ADD {column} {sqlType} {(nullable ? "NULL" : "NOT NULL")}"
                 + (defaultValue is null ? "" : $" DEFAULT {Literal(defaultValue)}") + ";";
    Enqueue(checkIfNotExists ? $"IF COL_LENGTH('{schema}.{table}', '{column}') IS NULL{Environment.NewLine}  {add}" : add);
  }

  protected void EnqueueDropColumn(string schema, string table, string column, bool checkIfExists) =>
    Enqueue($"ALTER TABLE {schema}.{table} DROP COLUMN {IfExists(checkIfExists)}{column};");

  protected void EnqueueDropColumnAndRebuild(string schema, string table, string column, bool checkIfExists) =>
    Enqueue($"ALTER TABLE {schema}.{table} DROP COLUMN {IfExists(checkIfExists)}{column};{Environment.NewLine}ALTER TABLE {schema}.{table} REBUILD;");

  protected void EnqueueRenameColumn(string schema, string table, string oldName, string newName) =>
    Enqueue("EXEC sp_rename @objname = @objname, @newname = @newname, @objtype = 'COLUMN';",
      new { objname = $"{schema}.{table}.{oldName}", newname = newName });

  protected void EnqueueCreatePrimaryKey(string schema, string table, string name, string columns) =>
    Enqueue($"ALTER TABLE {schema}.{table} ADD CONSTRAINT {name} PRIMARY KEY ({columns});");

  protected void EnqueueDropPrimaryKey(string schema, string table, string name, bool checkIfExists) =>
    EnqueueDropConstraint(schema, table, name, checkIfExists);

  protected void EnqueueDropUniqueKey(string schema, string table, string name, bool checkIfExists) =>
    EnqueueDropConstraint(schema, table, name, checkIfExists);

  protected void EnqueueDropForeignKey(string schema, string table, string name) =>
    EnqueueDropConstraint(schema, table, name, false);

  protected void EnqueueCreateUniqueIndex(string schema, string table, string name, string columns) =>
    Enqueue($"CREATE UNIQUE INDEX {name} ON {schema}.{table} ({columns});");

  protected void EnqueueDropIndex(string schema, string table, string name, bool checkIfExists) =>
    Enqueue($"DROP INDEX {IfExists(checkIfExists)}{name} ON {schema}.{table};");

  protected void EnqueueCreateForeignKey(string schema, string table, string name, string column,
    string refSchema, string refTable, string refColumn, ForeignKeyAction onUpdate, ForeignKeyAction onDelete) =>
    Enqueue($"ALTER TABLE {schema}.{table} ADD CONSTRAINT {name} FOREIGN KEY ({column}) REFERENCES {refSchema}.{refTable} ({refColumn})"
            + $" ON UPDATE {Action(onUpdate)} ON DELETE {Action(onDelete)};");

  protected void EnqueueDropTable(string schema, string table, bool checkIfExists) =>
    Enqueue($"DROP TABLE {IfExists(checkIfExists)}{schema}.{table};");

  /// <summary>Creates schema.sourceSchema_objectName for databaseName.sourceSchema.objectName.</summary>
  protected void EnqueueCreateSynonym(string schema, string databaseName, string sourceSchema, string objectName) =>
    Enqueue($"CREATE SYNONYM {schema}.{sourceSchema}_{objectName} FOR [{databaseName.Replace("]", "]]")}].{sourceSchema}.{objectName};");

  /// <summary>Adds the tracking columns to a table that has no rows yet.</summary>
  protected void EnqueueAddUserTrackingColumns(string schema, string table) =>
    Enqueue($"ALTER TABLE {schema}.{table} ADD UserCreation int NOT NULL, DtCreation datetime NOT NULL, UserModification int NULL, DtModification datetime NULL;");

  /// <summary>Adds the tracking columns; the rows already there are created by the user at the date.</summary>
  protected void EnqueueAddUserTrackingColumns(string schema, string table, UserId user, DateTime date) =>
    Enqueue($"ALTER TABLE {schema}.{table} ADD UserCreation int NOT NULL DEFAULT {user.Value.ToString(CultureInfo.InvariantCulture)},"
            + $" DtCreation datetime NOT NULL DEFAULT {Literal(date.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture))},"
            + " UserModification int NULL, DtModification datetime NULL;");

  protected void EnqueueAddRowVersion(string schema, string table) =>
    Enqueue($"ALTER TABLE {schema}.{table} ADD RV rowversion NOT NULL;");

  protected void EnqueueRebuildTable(string schema, string table) =>
    Enqueue($"ALTER TABLE {schema}.{table} REBUILD;");

  private void EnqueueDescription(string procedure, string description, string schema, string level1Type, string level1Name, string? column = null) =>
    Enqueue($"EXEC sys.{procedure} @name = N'MS_Description', @value = @description, @level0type = N'SCHEMA', @level0name = N'{schema}',"
            + $" @level1type = N'{level1Type}', @level1name = N'{level1Name}'"
            + (column is null ? ";" : $", @level2type = N'COLUMN', @level2name = N'{column}';"),
      new { description });

  private void EnqueueDropConstraint(string schema, string table, string name, bool checkIfExists) =>
    Enqueue($"ALTER TABLE {schema}.{table} DROP CONSTRAINT {IfExists(checkIfExists)}{name};");

  private static string IfExists(bool checkIfExists) => checkIfExists ? "IF EXISTS " : "";

  private static string Action(ForeignKeyAction action) => action == ForeignKeyAction.Cascade ? "CASCADE" : "NO ACTION";

  private static string Literal(string value) => $"'{value.Replace("'", "''")}'";
}
