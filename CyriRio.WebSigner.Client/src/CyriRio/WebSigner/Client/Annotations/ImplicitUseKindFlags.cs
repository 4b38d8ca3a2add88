namespace CyriRio.WebSigner.Client.Annotations
{
    /// <summary>
    /// Flags enum: Default is the bitwise union 1|2|4 = 7, so it must stay declared in terms of
    /// those members. InstantiatedNoFixedConstructorSignature (8) is not part of Default and must
    /// be combined explicitly when wanted.
    /// </summary>
    [System.Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Combination of access, assignment and instantiation with fixed constructor signature.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        /// <summary> Only entity marked with attribute considered used </summary>
        Access = 1,

        /// <summary> Indicates implicit assignment or instantiation of the type </summary>
        Assign = 2,

        /// <summary>
        /// Indicates implicit instantiation of a type with fixed constructor signature.
        /// That means any unused constructor with parameters will be treated as unused parameters.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,

        /// <summary>
        /// Indicates implicit instantiation of a type without explicit constructor declaration.
        /// Usually, this type of instantiation comes from IoC-containers or reflection.<para/>
        /// Example of use - WPF View Model:
        /// <code>
        /// [UsedImplicitly(ImplicitUseKindFlags.InstantiatedNoFixedConstructorSignature)]
        /// public class MyViewModel : IViewModel
        /// {
        ///     public MyViewModel(IDep dep) {} // used, constructor can be omitted
        /// }
        /// </code>
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8
    }
}
