/*
 * Applies and reverts EF Core migrations on the injected context, turning a step count into a
 * target migration name.
 */
using Data.Context.DbContexts;
using Data.Context.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Server.Database;

public class MigrationService(AppDbContext dbContext) : IMigrationService
{
	public void ApplyPendingMigrations() => dbContext.Database.Migrate();

	public void RollbackTo(string migration) => dbContext.GetService<IMigrator>().Migrate(migration);

	public void RollbackSteps(int steps)
	{
		var applied = dbContext.Database.GetAppliedMigrations().ToList();
		// With applied [A,B,C], steps 1 targets B; steps 3 or more reverts to the empty database.
		RollbackTo(applied.Count > steps ? applied[applied.Count - 1 - steps] : Migration.InitialDatabase);
	}
}
