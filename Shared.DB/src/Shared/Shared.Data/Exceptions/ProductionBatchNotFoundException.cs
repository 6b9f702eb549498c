/*
 * Exception for a missing production batch, with a message supplied by the caller.
 */
namespace Shared.Data.Exceptions;

public class ProductionBatchNotFoundException(string message) : Exception(message);
