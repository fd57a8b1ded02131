namespace ILMutatorLib
{
    /// <summary>
    /// Standardni operator apstrakcija
    /// </summary>
    public abstract class MutationStandardOperator : MutationOperator
    { }
}
