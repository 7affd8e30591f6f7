/*
 * Immutable record of one foreign key's ids and its child and parent schema and table names.
 */
namespace RecoveryWizard;

internal sealed record RecoveryForeignKey(
    int Id,
    int ChildId,
    int ParentId,
    string Schema,
    string ChildTable,
    string ParentSchema,
    string ParentTable,
    string Name
)
{
    /// <summary>
    /// Uses the child-side Schema, not ParentSchema: Schema "dbo" and Name "FK_A" give "dbo.FK_A".
    /// </summary>
    public string QualifiedName => Schema + "." + Name;
}
