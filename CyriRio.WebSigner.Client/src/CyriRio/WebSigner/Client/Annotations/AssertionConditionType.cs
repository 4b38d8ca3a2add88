namespace CyriRio.WebSigner.Client.Annotations
{
    /// <summary>
    /// Defines the condition types which can be used as assertion methods.
    /// </summary>
    public enum AssertionConditionType
    {
        /// <summary>
        /// The marked parameter should be evaluated to true
        /// </summary>
        IS_TRUE = 0,

        /// <summary>
        /// The marked parameter should be evaluated to false
        /// </summary>
        IS_FALSE = 1,

        /// <summary>
        /// The marked parameter should be null
        /// </summary>
        IS_NULL = 2,

        /// <summary>
        /// The marked parameter should not be null
        /// </summary>
        IS_NOT_NULL = 3
    }
}
