using System;
using System.Collections.Generic;

namespace Microsoft.AI.Mashup.Extensions.Utils
{
    /// <summary>
    /// Abstraction for presenting the sorted data, which can then be disposed-off to clear up underlying disk buffers.
    /// </summary>
    public interface ISortedData : IDisposable
    {
        /// <summary>
        /// Enumerate this at most once, and dispose the object afterwards to delete the chunk
        /// files.
        /// </summary>
        IEnumerable<object[]> Data { get; }
    }
}
