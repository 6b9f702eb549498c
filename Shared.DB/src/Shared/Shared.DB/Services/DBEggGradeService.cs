/*
 * Exposes EggGrade persistence through the generic base entity service, which receives the shared
 * context, the grade repository and the event store.
 */
using Shared.Data.DbContexts;
using Shared.Data.Entities;
using Shared.DB.Interfaces;
using Shared.Events.Interfaces;
using Shared.Interfaces;

namespace Shared.DB.Services;

public class DBEggGradeService(
    AppDbContext dbContext,
    IEggGradeRepository eggGradeRepository,
    IEntityEventStore entityEventStore
) : DBBaseEntityService<EggGrade>(dbContext, eggGradeRepository, entityEventStore), IEggGradeService;
