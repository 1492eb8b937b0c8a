/*
 * Runs one GET request in-process and keeps what the response sends. ASP.NET's HttpContext calls
 * the overrides below to read the URL, query and cookies, and to push the status, the Content-Type
 * and Location headers and the body into the public properties. ConvertToMhtml must run after that
 * first response is complete, because it archives ContentType and ResponseStream. It then sends
 * one more request of this type through Host.ProcessRequest for each related URL, passing on the
 * same cookies, and replaces the body and type with the archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Text;
using System.Web;

namespace Simpler.Host
{
  /// <summary>
  /// A GET request for one URL, run in-process, that keeps the status, headers and body that the
  /// response sends.
  /// </summary>
  public class HostWorkerRequest : HttpWorkerRequest
  {
    /// <summary>
    /// The raw URL with any query; the path and query are split at its first '?'.
    /// </summary>
    private string _url;
    /// <summary>
    /// May be null; otherwise sent as the Cookie header and passed to every nested resource
    /// request.
    /// </summary>
    private string[] _cookies;

    public HostWorkerRequest(string url, string[] cookies)
    {
      _url = url;
      _cookies = cookies;
      // A default until the response sends Content-Type, so __AppendPart always has a type to
      // write.
      ContentType = new ContentType();
    }

    public int StatusCode { get; private set; }

    public string StatusDescription { get; private set; }

    public ContentType ContentType { get; private set; }

    public string RedirectUrl { get; private set; }

    /// <summary>
    /// Null until body bytes arrive; __AppendPart then writes an empty part.
    /// </summary>
    public MemoryStream ResponseStream { get; private set; }

    /// <summary>
    /// Replaces the HTML response with a MIME multipart/related archive of it and the resources that
    /// urls name, fetched once each (bundled holds those already in it). A resource that can't be
    /// had is reported through handleException and left out.
    /// </summary>
    public void ConvertToMhtml(
      IEnumerable<string> urls, 
      string virtualPath, 
      string physicalPath, 
      Dictionary<string, string> bundled, 
      Host.HandleException handleException)
    {
      // Every part body is base64, which never contains '-' or '_', so this boundary cannot occur
      // inside a part.
      string boundary = "----=_NextPart_" + Guid.NewGuid().ToString("N");
      StringBuilder archive = new StringBuilder("MIME-Version: 1.0\r\n");
      ContentType archiveType = new ContentType("multipart/related; type=\"text/html\"; boundary=\"" + boundary + "\"");
      archive.Append("Content-Type: " + archiveType + "\r\n");
      // The page goes first, and its own URL is marked as bundled so that a link back to itself is
      // skipped.
      __AppendPart(archive, boundary, _url, ContentType, ResponseStream);
      bundled[_url] = _url;
      foreach(string url in urls)
      {
        if(bundled.ContainsKey(url))
          continue;
        // Marked before fetching, so a URL that fails is also tried only once.
        bundled[url] = url;
        HostWorkerRequest workerRequest = new HostWorkerRequest(url, _cookies);
        HttpContext context = new HttpContext(workerRequest);
        // Write can be null because ProcessRequest only writes when traceLevel is above 0. A false
        // result has already been reported through handleException.
        if(!Host.ProcessRequest(virtualPath, physicalPath, context, handleException, null, 0))
          continue;
        // Handler exceptions don't propagate: ProcessRequest sets 500 and calls AddError, so both
        // are checked. A redirect also counts as a failure here.
        if(workerRequest.StatusCode != 200 || context.Error != null)
        {
          Exception exception = new Exception("The related resource " + url + " answered " + workerRequest.StatusCode + ".", context.Error);
          exception.Data["Reason"] = "a missing related resource";
          handleException(exception);
          continue;
        }
        __AppendPart(archive, boundary, url, workerRequest.ContentType, workerRequest.ResponseStream);
      }
      archive.Append("\r\n--" + boundary + "--\r\n");
      ResponseStream = new MemoryStream(Encoding.ASCII.GetBytes(archive.ToString()));
      ContentType = archiveType;
    }

    private static void __AppendPart(StringBuilder archive, string boundary, string url, ContentType contentType, MemoryStream body)
    {
      // Each part has a delimiter line, headers, a blank line, then base64 broken into lines of 76
      // characters.
      archive.Append("\r\n--" + boundary + "\r\nContent-Type: " + contentType + "\r\nContent-Transfer-Encoding: base64\r\nContent-Location: " + url + "\r\n\r\n");
      archive.Append(Convert.ToBase64String(body != null ? body.ToArray() : new byte[0], Base64FormattingOptions.InsertLineBreaks) + "\r\n");
    }

    public override string GetUriPath()
    {
      // "/a/b?x=1" gives "/a/b".
      return _url.Split('?')[0];
    }

    // Mono's HttpRequest.FilePath fails unless this is overridden.
    public override string GetFilePath()
    {
      return GetUriPath();
    }

    public override string GetQueryString()
    {
      // "/a?x=1&y" gives "x=1&y"; a URL without '?' gives "".
      return _url.Contains("?") ? _url.Substring(_url.IndexOf('?') + 1) : "";
    }

    public override string GetRawUrl()
    {
      return _url;
    }

    public override string GetHttpVerbName()
    {
      return "GET";
    }

    // Mono frames an HTTP/1.1 response in chunks; HTTP/1.0 sends the plain body.
    public override string GetHttpVersion()
    {
      return "HTTP/1.0";
    }

    public override string GetLocalAddress()
    {
      return "127.0.0.1";
    }

    public override int GetLocalPort()
    {
      return 80;
    }

    public override string GetRemoteAddress()
    {
      return "127.0.0.1";
    }

    public override int GetRemotePort()
    {
      return 0;
    }

    public override string GetKnownRequestHeader(int index)
    {
      // ["a=1", "b=2"] gives "a=1; b=2". Every other request header is absent.
      if(index == HeaderCookie && _cookies != null)
        return string.Join("; ", _cookies);
      return null;
    }

    public override void SendStatus(int statusCode, string statusDescription)
    {
      StatusCode = statusCode;
      StatusDescription = statusDescription;
    }

    public override void SendKnownResponseHeader(int index, string value)
    {
      // Known headers are routed by name, so Content-Type and Location are captured in one place.
      SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
    }

    public override void SendUnknownResponseHeader(string name, string value)
    {
      // Any other header is dropped.
      if(name == "Content-Type")
        ContentType = new ContentType(value);
      else if(name == "Location")
        RedirectUrl = value;
    }

    public override void SendResponseFromMemory(byte[] data, int length)
    {
      // Created on the first write; later writes append to it.
      if(ResponseStream == null)
        ResponseStream = new MemoryStream();
      ResponseStream.Write(data, 0, length);
    }

    public override void SendResponseFromFile(string filename, long offset, long length)
    {
      // Reads the whole file and then slices out the requested range.
      SendResponseFromMemory(File.ReadAllBytes(filename).Skip((int)offset).Take((int)length).ToArray(), (int)length);
    }

    public override void SendResponseFromFile(IntPtr handle, long offset, long length)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// The body stays in ResponseStream, so flushing and ending the request have nothing to do.
    /// </summary>
    public override void FlushResponse(bool finalFlush)
    {
    }

    public override void EndOfRequest()
    {
    }
  }
}
