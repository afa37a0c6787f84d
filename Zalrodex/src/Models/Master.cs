/*
 * Wraps a list of Account values; in a default instance Accounts is null.
 */
using System.Collections.Generic;

namespace Zalrodex.Models;

public struct Master
{
	public List<Account> Accounts;
}
