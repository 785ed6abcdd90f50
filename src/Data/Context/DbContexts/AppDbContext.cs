/*
 * EF Core context with no entity sets; its provider comes from the options.
 */
using Microsoft.EntityFrameworkCore;

namespace Data.Context.DbContexts;

public class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options);
