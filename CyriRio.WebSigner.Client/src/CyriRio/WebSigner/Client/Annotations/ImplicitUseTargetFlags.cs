namespace CyriRio.WebSigner.Client.Annotations
{
    /// <summary>
    /// Flags enum: Default equals Itself (1), and WithMembers is 1|2 = 3, so testing for the
    /// Members bit matches both Members and WithMembers.
    /// </summary>
    [System.Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary> Mark that target element is used implicitly </summary>
        Default = Itself,
        /// <summary> Mark that target element is used implicitly </summary>
        Itself = 1,
        /// <summary>
        /// Mark that element marked with attribute is used implicitly. 
        /// Depends on <see cref="ImplicitUseKindFlags" />. <seealso cref="ImplicitUseKindFlags" />
        /// </summary>
        Members = 2, 
        /// <summary>
        /// Mark that the element itself and its members are used implicitly. 
        /// Depends on <see cref="ImplicitUseKindFlags" />. <seealso cref="ImplicitUseKindFlags" />
        /// </summary>
        WithMembers = Itself | Members
    }
}
