/*
 * Pairs a product with its stock lines at the run's origin location.
 */
using Shared.Data.Entities;

namespace Shared.Common.Models;

public class ReplenishmentProductModel
{
    public Product Product { get; set; } = null!;
    public List<ReplenishmentLineModel> Lines { get; set; } = [];
}
