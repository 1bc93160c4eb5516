/*
 * Contract for building an HttpContent from a MemoryStream and bytes, with a callback for when
 * reading is interrupted.
 */
using System;
using System.IO;
using System.Net.Http;

namespace SolbeTec.Plugins.CorePlugins.Build;

public interface IContentFactory
{
    public HttpContent CreateContent( MemoryStream ms, byte[] contentBytes, Action onContentReadingInterrupted );
}
