/*
 * Holds the result of a connection test. A failure carries the exception message. A cancellation
 * keeps ConnectionSuccess true and sets OperationCanceled. DatabaseExists and HasTables stay false
 * unless a check sets them.
 */
namespace Volo.Abp.Studio.Database;

public class TestConnectionOutput
{
    public bool ConnectionSuccess { get; set; }

    public bool OperationCanceled { get; set; }

    public bool DatabaseExists { get; set; }

    public bool HasTables { get; set; }

    public string? ErrorMessage { get; set; }

    public TestConnectionOutput(
        bool connectionSuccess = true, 
        string? errorMessage = null, 
        bool operationCanceled = false, 
        bool databaseExists = false,
        bool hasTables = false)
    {
        ConnectionSuccess = connectionSuccess;
        ErrorMessage = errorMessage;
        OperationCanceled = operationCanceled;
        DatabaseExists = databaseExists;
        HasTables = hasTables;
    }
}
