using System;

namespace CyriRio.WebSigner.Client.Annotations
{
    /// <summary>
    /// Flags enum: values combine bitwise. UpdatedContent includes the ModifyExistingContent bit,
    /// so UpdatedContent has value 6 and a check for bit 2 also matches it.
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
        /// <summary>
        /// Method does not use or modify content of the collection.
        /// </summary>
        None = 0,

        /// <summary>
        /// Method only reads collection content, collection becomes <b>not null</b>.
        /// </summary>
        Read = 1,

        /// <summary>
        /// Method can change collection content.
        /// </summary>
        ModifyExistingContent = 2,

        /// <summary>
        /// Method can change collection content by adding new elements or by removing existing elements,
        /// properties / indexer setters are assumed to be of this type.
        /// </summary>
        UpdatedContent = ModifyExistingContent | 4,
    }
}
