/*
 * Posts a body as JSON through a named HttpClient and reads the response body as T. A
 * non-success status throws with the status and the response body in the message.
 */
using System.Net.Http.Json;
using MileTia.Common.Utilities;

namespace MileTia.Common.Wrappers;

public class HttpClientWrapper<T>
{
    private readonly HttpClient httpClient;

    public HttpClientWrapper(IHttpClientFactory httpClientFactory, string clientName)
    {
        this.httpClient = httpClientFactory.CreateClient(clientName);
    }

    public async Task<T> PostRequest(string uri, object body)
    {
        using HttpResponseMessage response = await this.httpClient.PostAsJsonAsync(uri, body);
        string content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"{(int)response.StatusCode} {response.StatusCode}: {content}", null, response.StatusCode);
        }
        return JsonUtility<T>.Deserialize(content)!;
    }
}
