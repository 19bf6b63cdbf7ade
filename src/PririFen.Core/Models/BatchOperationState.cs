/*
 * Job lifecycle; the queue worker picks up jobs that are Queued or Running.
 */
namespace PririFen.Models;

public enum BatchOperationState
{
    Queued,
    Running,
    Completed,
    Failed
}
