namespace ILMutatorLib
{
    /// <summary>
    /// Objektni operator apstrakcija
    /// </summary>
    public abstract class MutationObjectOperator : MutationOperator
    { }
}
