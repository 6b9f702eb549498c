/*
 * Exception for a missing production run, with a message supplied by the caller.
 */
namespace Shared.Data.Exceptions;

public class ProductionRunNotFoundException(string message) : Exception(message);
