/*
 * Applies pending migrations, or rolls back to a named migration or by a count.
 */
namespace Data.Context.Interfaces;

public interface IMigrationService
{
	void ApplyPendingMigrations();
	void RollbackTo(string migration);
	void RollbackSteps(int steps);
}
