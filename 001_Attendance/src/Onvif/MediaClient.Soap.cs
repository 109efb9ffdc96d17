/*
 * Posts XML envelopes to device endpoints and uses the replies to page through a search, find a
 * service address, and build a cached map of named services. Every request goes through
 * SendRequestAsync, which checks the target against the base address, builds a header with action,
 * message id and target, adds a nonce-and-digest credential block when a username is configured,
 * and records each outcome in the audit log. Request failures surface as
 * InvalidOperationException. Callers swallow or wrap these unless AuthRefusalGuard classifies them
 * as an auth refusal, which propagates unchanged. SearchCollectionsAsync relies on a token from
 * its first request and deletes that token after paging, whether paging succeeded or not.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using App.Devices;
using DeviceDiscovery;
using ErrorKinds;
namespace Onvif;
public sealed partial class MediaClient:Core.ICameraControl,IDisposable
{private async Task<IReadOnlyList<DateRangeQuery>>
SearchCollectionsAsync(Uri serviceUri,
CancellationToken cancellationToken)
{
// The opening request yields the token that every page request and the final delete use; a
// non-auth failure here is wrapped in UnspecifiedException.
XDocument start;
try
{start=await SendRequestAsync(serviceUri,new XElement(ExtraNamespace+Resources.Messages.ayT(),new XElement(ExtraNamespace+Resources.Messages.ayI()),new XElement(ExtraNamespace+Resources.Messages.ayO(),Resources.Messages.ayo())),cancellationToken,null,null);}
catch(InvalidOperationException startError) when(!AuthRefusalGuard.IsAuthRefusal(startError))
{throw new UnspecifiedException(startError);}
var searchToken=FindDescendantText(start,Resources.Messages.axM());
// Keyed by item token, so an item returned on more than one page keeps only its last version.
var results=new Dictionary<string,DateRangeQuery>();
// Holds any paging error so the delete below runs before the error is rethrown; cancellation is
// held the same way.
Exception? failure=null;
// The loop sends at most 40 page requests even if the end marker never arrives.
try
{for(int page=0;page<40;page++)
{var reply=await SendRequestAsync(serviceUri,new XElement(ExtraNamespace+Resources.Messages.ayt(),
new XElement(ExtraNamespace+Resources.Messages.axM(),searchToken),
new XElement(ExtraNamespace+Resources.Messages.ayp(),100),
new XElement(ExtraNamespace+Resources.Messages.ayQ(),Resources.Messages.ayq())),cancellationToken,null,null);
foreach(var item in reply.Descendants(ItemNamespace+Resources.Messages.ayU()))
{var token=item.Element(ItemNamespace+Resources.Messages.axT())?.Value??Resources.Messages.aW();
var source=item.Element(ItemNamespace+Resources.Messages.ayu());
    // Missing timestamp elements are passed to ParseTimestamp as null; missing source fields get
    // the same fallback value as a missing token.
    if(token.Length>0)results[token]=new DateRangeQuery(token,ParseTimestamp(item.Element(ItemNamespace+Resources.Messages.ayV())?.Value),ParseTimestamp(item.Element(ItemNamespace+Resources.Messages.ayv())?.Value),source?.Element(ItemNamespace+Resources.Messages.ayW())?.Value??Resources.Messages.aW(),source?.Element(ItemNamespace+Resources.Messages.rs())?.Value??Resources.Messages.aW());}
// Paging stops as soon as a descendant's text equals the fixed end marker.
if(FindDescendantText(reply,Resources.Messages.ayS())==Resources.Messages.ays())break;
}
}
catch(Exception error) {failure=error;}
await DeleteResourceAsync(serviceUri,searchToken);
// Rethrowing through ExceptionDispatchInfo keeps the paging error's original stack trace.
if(failure != null)ExceptionDispatchInfo.Capture(failure)
.Throw();
return results.Values.ToArray();
}

/// <summary>
/// Tries the service list first, sent with false, and takes the first entry the predicates accept.
/// If that gives no address, or fails with a non-auth error, it asks for capabilities instead.
/// Errors from that second request are not caught, and UnspecifiedException is thrown if neither
/// request gives an address.
/// </summary>
private async Task<Uri>
ResolveBaseUriAsync(CancellationToken cancellationToken)
{try
{var services=await SendRequestAsync(baseUri,new XElement(ListNamespace+Resources.Messages.aXU(),new XElement(ListNamespace+Resources.Messages.aXu(),false)),cancellationToken,null,null);
var service=services.Descendants(ListNamespace+Resources.Messages.auy()).FirstOrDefault(Predicates.Instance.HasDefaultNamespace);
var address=service?.Elements().FirstOrDefault(Predicates.Instance.IsEntryElement)?.Value;
var resolved=ResolveUri(address??Resources.Messages.aW());
if(resolved!=null)return resolved;
}catch(InvalidOperationException serviceError) when(!AuthRefusalGuard.IsAuthRefusal(serviceError)){}
var capabilities=await SendRequestAsync(baseUri,new XElement(ListNamespace+Resources.Messages.aXR(),new XElement(ListNamespace+Resources.Messages.aXr(),Resources.Messages.aXS())),cancellationToken,null,null);
var fallback=capabilities.Descendants(ItemNamespace+Resources.Messages.ayw()).FirstOrDefault()?.Element(ItemNamespace+Resources.Messages.auZ())?.Value;
return
ResolveUri(fallback??Resources.Messages.aW())??throw new UnspecifiedException(null);}

public async Task<Dictionary<string,(Uri Address,XElement? Profile)>>
LoadProfileCacheAsync(CancellationToken cancellationToken)
{ if(profileCache!=null)return profileCache;
var profiles=new Dictionary<string,(Uri,XElement?)>();
try
{var reply=await SendRequestAsync(baseUri,new XElement(ListNamespace+Resources.Messages.aXU(),new XElement(ListNamespace+Resources.Messages.aXu(),true)),cancellationToken,null,null);
foreach(var service in reply.Descendants(ListNamespace+Resources.Messages.auy()))
{var name=FindChild(service,Resources.Messages.aXN())?.Value.Trim()??Resources.Messages.aW();
    Uri? address=null;
try
{address=ResolveUri(FindChild(service,Resources.Messages.auZ())?.Value??Resources.Messages.aW());}
catch(InvalidOperationException){}
    // Entries need a non-empty trimmed name and an address, and a later duplicate name overwrites
    // an earlier one. The profile is the child nested twice under the same name or, failing that,
    // the first element under the single child.
    if(name.Length>0&&address is not null)profiles[name]=(address,FindChild(FindChild(service,Resources.Messages.aZq()),Resources.Messages.aZq())??FindChild(service,Resources.Messages.aZq())?.Elements().FirstOrDefault());}
}
catch(InvalidOperationException listError) when(!AuthRefusalGuard.IsAuthRefusal(listError)){}
    return profileCache=profiles;
}
private async Task<XDocument>
SendRequestAsync(Uri targetUri,XElement requestElement,CancellationToken cancellationToken,string? actionName=null,IEnumerable<XElement>? extraElements=null)
{
// The target is checked against the base address before any part of the request is built.
CaltaRio.Core.EndpointPolicy.ValidateDeviceEndpoint(baseUri,targetUri.AbsoluteUri,false);
// Without an explicit action, it is built from the request element's namespace, a separator and
// its local name.
actionName??=requestElement.Name.NamespaceName+Resources.Messages.bo()+requestElement.Name.LocalName;
var header=new XElement(CoreNamespace+Resources.Messages.ayX(),new XElement(ExtensionNamespace+Resources.Messages.ayx(),actionName),new XElement(ExtensionNamespace+Resources.Messages.ayY(),Resources.Messages.atj()+Guid.NewGuid()),new XElement(ExtensionNamespace+Resources.Messages.ayy(),new XElement(ExtensionNamespace+Resources.Messages.ru(),ExtensionNamespace.NamespaceName+Resources.Messages.ayZ())),new XElement(ExtensionNamespace+Resources.Messages.ayz(),targetUri.AbsoluteUri));
// Each extra element is copied, so the attribute is set on the copy and the caller's element is
// neither changed nor moved into this header.
if(extraElements!=null)foreach(var extra in extraElements){var copy=new XElement(extra);copy.SetAttributeValue(ExtensionNamespace+Resources.Messages.aZA(),Resources.Messages.ck());header.Add(copy);}
// The credential block is added only for a non-empty username. It uses 20 random bytes as nonce
// and a creation time shifted by clockOffset, formatted with the invariant culture.
if(config.Username.Length>0)
{var nonce=RandomNumberGenerator.GetBytes(20);var created=(DateTimeOffset.UtcNow+clockOffset).ToString(Resources.Messages.aZa(),CultureInfo.InvariantCulture);
header.Add(new XElement(LegacyNamespace+Resources.Messages.aZB(),new XAttribute(CoreNamespace+Resources.Messages.aZb(),Resources.Messages.ck()),new XElement(LegacyNamespace+Resources.Messages.aZC(),
new XAttribute(AltNamespace+Resources.Messages.amm(),Resources.Messages.aZc()+Guid.NewGuid().ToString(Resources.Messages.df())),
new XElement(LegacyNamespace+Resources.Messages.aPg(),config.Username),
new XElement(LegacyNamespace+Resources.Messages.Te(),new XAttribute(Resources.Messages.Xe(),Resources.Messages.aZD()),ComputeDigest(nonce,created,config.Password)),
new XElement(LegacyNamespace+Resources.Messages.aZd(),new XAttribute(Resources.Messages.aZE(),Resources.Messages.aZe()),Convert.ToBase64String(nonce)),
new XElement(AltNamespace+Resources.Messages.aZF(),created))));}
var envelope=new XDocument(new XElement(CoreNamespace+Resources.Messages.aSK(),
new XAttribute(XNamespace.Xmlns+Resources.Messages.aZf(),CoreNamespace),
header,
new XElement(CoreNamespace+Resources.Messages.auI(),requestElement)));
using var request=new HttpRequestMessage(HttpMethod.Post,targetUri)

{Content=new StringContent(envelope.ToString(SaveOptions.DisableFormatting),Encoding.UTF8)};
request.Content.Headers.ContentType=new MediaTypeHeaderValue(Resources.Messages.aZG()){CharSet=Resources.Messages.aZg()};
// The action is quoted and carried as a content-type parameter as well as in the header.
request.Content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue(Resources.Messages.atH(),Resources.Messages.HB()+actionName+Resources.Messages.HB()));
// One id links the start entry and the single outcome entry in the audit log for this request.
var requestId=Guid.NewGuid().ToString(Resources.Messages.df());
var stopwatch=System.Diagnostics.Stopwatch.StartNew();
auditLog.Record(Resources.Messages.aZH()+requestElement.Name.LocalName,Resources.Messages.aZh(),config.Id,null,requestId,null);
HttpResponseMessage response;
try{response=await httpClient.SendAsync(request,cancellationToken);}
catch(Exception sendError) when(sendError is HttpRequestException or OperationCanceledException)
{auditLog.Record(Resources.Messages.aZH()+requestElement.Name.LocalName,Resources.Messages.aIc(),config.Id,sendError is OperationCanceledException?Resources.Messages.aZi():Resources.Messages.aZI(),requestId,stopwatch.ElapsedMilliseconds);throw;}

using(response)
{if(response.StatusCode==HttpStatusCode.Unauthorized||response.StatusCode==HttpStatusCode.Forbidden)
{auditLog.Record(Resources.Messages.aZH()+requestElement.Name.LocalName,Resources.Messages.aIc(),config.Id,Resources.Messages.Yz(),requestId,stopwatch.ElapsedMilliseconds);AuthRefusalGuard.RecordFailure(config,null);throw new InvalidOperationException(Resources.Messages.aZJ());}
var text=await response.Content.ReadAsStringAsync(cancellationToken);
XDocument reply;
// An unparsable body becomes an InvalidOperationException, so callers only need to handle one
// exception type.
try{reply=ParseXml(text);}
catch(XmlException){auditLog.Record(Resources.Messages.aZH()+requestElement.Name.LocalName,Resources.Messages.aIc(),config.Id,Resources.Messages.aZj(),requestId,stopwatch.ElapsedMilliseconds);throw new InvalidOperationException(Resources.Messages.aZK());}
// Faults are checked before the status code, so a fault sent with an error status reports its own
// reason.
var fault=reply.Descendants(CoreNamespace+Resources.Messages.atE()).FirstOrDefault();
if(fault!=null)
{
    // Uses the last code element and keeps the text after its last colon, so "a:b:Code" becomes
    // "Code".
    var code=fault.Descendants(CoreNamespace+Resources.Messages.awz()).LastOrDefault()?.Value.Split(':').Last()??Resources.Messages.aZk();
    // Keeps only word characters, at most 60, so the audit reason and message stay bounded.
    var reason=new string(code.Where(Predicates.Instance.IsWordChar).Take(60).ToArray());
    auditLog.Record(Resources.Messages.aZH()+requestElement.Name.LocalName,Resources.Messages.aIc(),config.Id,reason,requestId,stopwatch.ElapsedMilliseconds);

    var hint=reason.Contains(Resources.Messages.aZL(),StringComparison.OrdinalIgnoreCase)?Resources.Messages.aZm():reason.Contains(Resources.Messages.aVa(),StringComparison.OrdinalIgnoreCase)?Resources.Messages.aZM():Resources.Messages.aZl();
    var faultError=new InvalidOperationException(Resources.Messages.aZN()+reason.ToUpperInvariant()+Resources.Messages.bI()+hint);
    // Only faults that AuthRefusalGuard classifies as auth refusals are recorded as failures;
    // every fault is thrown.
    if(AuthRefusalGuard.IsAuthRefusal(faultError))AuthRefusalGuard.RecordFailure(config,faultError);throw faultError;}
if(!response.IsSuccessStatusCode)
{var status=Resources.Messages.aZn()+(int)response.StatusCode;auditLog.Record(Resources.Messages.aZH()+requestElement.Name.LocalName,Resources.Messages.aIc(),config.Id,status,requestId,stopwatch.ElapsedMilliseconds);
throw new InvalidOperationException(status+Resources.Messages.aZO());}

// A successful reply also needs the expected root, plus a body child in the request's namespace
// named after the request with a fixed suffix.
if(reply.Root?.Name!=CoreNamespace+Resources.Messages.aSK()||reply.Root.Element(CoreNamespace+Resources.Messages.auI())?.Element(requestElement.Name.Namespace+(requestElement.Name.LocalName+Resources.Messages.aZo()))==null)
{auditLog.Record(Resources.Messages.aZH()+requestElement.Name.LocalName,Resources.Messages.aIc(),config.Id,Resources.Messages.aZP(),requestId,stopwatch.ElapsedMilliseconds);throw new InvalidOperationException(Resources.Messages.aZp());}
auditLog.Record(Resources.Messages.aZH()+requestElement.Name.LocalName,Resources.Messages.aZQ(),config.Id,null,requestId,stopwatch.ElapsedMilliseconds);return reply;}}
}
