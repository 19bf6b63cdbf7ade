/*
 * Kinds of batch job: Remux works on one category, IntegrityCheck on all items.
 */
namespace PririFen.Models;

public enum BatchOperationKind
{
    Remux,
    IntegrityCheck
}
