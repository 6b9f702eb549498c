/*
 * Entity with only the inherited key, timestamps and soft-delete flag.
 */
namespace Shared.Data.Entities;

public class Address : BaseDbEntity
{
}
