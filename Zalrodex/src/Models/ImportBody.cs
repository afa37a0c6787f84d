/*
 * Carries a file string and a password, the two inputs that IConfig.Import takes.
 */
namespace Zalrodex.Models;

public struct ImportBody
{
    public string File;
    public string Password;
}
