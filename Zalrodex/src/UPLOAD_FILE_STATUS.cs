namespace Zalrodex;

/// <summary>
/// Outcome of a file upload: Ok, Invalid or Error, with Ok as the default value.
/// </summary>
public enum UPLOAD_FILE_STATUS
{
    Ok, Invalid, Error
}
