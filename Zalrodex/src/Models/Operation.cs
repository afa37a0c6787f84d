/*
 * Pairs an untyped response with its OPERATION_STATUS, the type that
 * IDatabaseConnection.AnalyzeOperationResponse takes.
 */
namespace Zalrodex.Models;

public struct Operation
{
	public object? Response;
	public OPERATION_STATUS Status;
}
