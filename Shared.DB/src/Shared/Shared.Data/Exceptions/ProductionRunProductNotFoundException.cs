/*
 * Exception for a missing production run product, with a fixed message.
 */
namespace Shared.Data.Exceptions;

public class ProductionRunProductNotFoundException() : Exception("Production run product not found.");
