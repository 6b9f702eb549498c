/*
 * Exception for a missing production order, always with the same fixed message.
 */
namespace Shared.Data.Exceptions;

public class ProductionOrderNotFoundException() : Exception("Production order not found.");
