/*
 * Sends authenticated requests for the signed-in user and reads no response body. Auth failures, a
 * missing item and other error statuses all become exceptions.
 */
using System.Net.Http.Headers; using System.Net.Http.Json;
namespace MarketExplorerWinForms.Services;
internal static class PersonalDataApi
{
 static readonly HttpClient Http=new() { BaseAddress=new Uri(System.Configuration.ConfigurationManager.AppSettings["MarketServiceApiUrl"] ?? "https://api.market-service.example/"), Timeout=TimeSpan.FromSeconds(30)};
 /// <summary>
 /// Throws unless Session is authenticated, the id is non-empty and it equals the current user id.
 /// </summary>
 internal static void VerifyUser(Guid userId){
  if (!(Helpers.Session.IsAuthenticated&&userId!=Guid.Empty) || userId!=Helpers.Session.CurrentUserId) throw new UnauthorizedAccessException("العملية متاحة لصاحب الجلسة الحالية فقط.");
 }
 internal static async Task SendAsync(HttpMethod method,string path,object? body=null){
  var user=Helpers.Session.CurrentUserId; VerifyUser(user); var token=Helpers.Session.AccessToken;
  using var request=new HttpRequestMessage(method,path){Headers={Authorization=new AuthenticationHeaderValue("Bearer",token)}};
  if(body!=null)request.Content=JsonContent.Create(body); using var response=await Http.SendAsync(request).ConfigureAwait(false);
  // A change of user or token during the request counts as unauthorized even when the server
  // succeeded. This check runs before any status check.
  if(Helpers.Session.CurrentUserId!=user||Helpers.Session.AccessToken!=token)throw new UnauthorizedAccessException("تغيرت جلسة المستخدم أثناء الطلب.");
  if(response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)throw new UnauthorizedAccessException("الجلسة غير صالحة أو الصلاحية غير كافية.");
  if(response.StatusCode==System.Net.HttpStatusCode.NotFound)throw new InvalidOperationException("العنصر غير موجود أو غير متاح لحسابك، أو مسار الخدمة لم ينشر بعد.");
  response.EnsureSuccessStatusCode();
 }
}
