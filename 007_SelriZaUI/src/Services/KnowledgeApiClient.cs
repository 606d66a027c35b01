/*
 * Wraps the remote knowledge service's HTTP API for the UI. It covers a health check, solution
 * records and their images, config files, archive-link management, and panic and fault feedback.
 * Every call reads the base address from freshly loaded settings, builds an HttpRequestMessage,
 * adds the license token through ApplyAuthorization and sends it on one of the static HttpClient
 * instances. Status codes become KnowledgeApiException with a user-facing message. The health
 * check instead returns a result object, and the panic archive submit returns a bool. Relative
 * image links in returned solution records are rewritten to absolute ones before the caller sees
 * them.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using SelriZa.Diagnostics;
using SelriZa.UI.Models.Knowledge;

namespace SelriZa.UI.Services;

/// <summary>
/// Instances hold only the settings factory. The HTTP clients and JSON options are static, so every
/// instance shares the same connections and timeouts.
/// </summary>
public sealed class KnowledgeApiClient
{
    /// <summary>
    /// Shared by all instances for ordinary JSON calls. When its 10-second Timeout expires,
    /// SendAsync throws TaskCanceledException while the caller's token is not cancelled. The
    /// timeout catch filters below look for exactly that case.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// Used only by UploadConfigAsync, whose multipart body carries a whole file. The 3-minute
    /// limit replaces the 10-second one for that request.
    /// </summary>
    private static readonly HttpClient UploadHttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(3)
    };

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON from the server fill PascalCase model
    /// properties. No naming policy is set, so bodies sent with these options keep property names
    /// as declared in the request models.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Invoked on every request by ResolveBaseUrl rather than once at construction, so a changed
    /// setting is picked up by the next call without a new client.
    /// </summary>
    private readonly Func<KnowledgeApiSettings> _settingsFactory;

    /// <summary>
    /// Default wiring reads settings through KnowledgeApiSettings.Load. The other constructor
    /// accepts any other source, such as fixed settings.
    /// </summary>
    public KnowledgeApiClient()
        : this(KnowledgeApiSettings.Load)
    {
    }

    public KnowledgeApiClient(Func<KnowledgeApiSettings> settingsFactory)
    {
        _settingsFactory = settingsFactory;
    }

    /// <summary>
    /// Never throws for HTTP, network or parse problems; every outcome becomes a
    /// KnowledgeHealthCheckResult carrying the base address that was tried. Success needs a 2xx
    /// reply whose JSON Status is "ok" and whose Service equals one fixed service name, both
    /// compared case-insensitively. A 2xx reply with any other body is reported as an unexpected
    /// format.
    /// </summary>
    public async Task<KnowledgeHealthCheckResult> CheckHealthAsync(
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        // Resolved outside the try so that every Failure result, including those built in the
        // catch blocks, can report the address.
        var baseUrl = ResolveBaseUrl();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUrl, "/api/health"));
            ApplyAuthorization(request, licenseToken);
            // ResponseHeadersRead returns as soon as headers arrive, so the status checks below
            // run before the body is downloaded.
            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // 401 is tested before the general success check so a rejected license gets its own
            // message rather than the numeric code text.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return Failure(baseUrl, "API lisans doğrulamasını kabul etmedi.");
            }

            if (!response.IsSuccessStatusCode)
            {
                // Example: a 503 reply gives the connection-failed message ending in "HTTP 503".
                return Failure(baseUrl, $"API bağlantısı başarısız. HTTP {(int)response.StatusCode}.");
            }

            // A body that is the JSON literal null deserializes to null and is reported as
            // unreadable. Malformed JSON throws JsonException instead and lands in the last catch.
            var health = await response.Content.ReadFromJsonAsync<SelriZa.UI.Models.Knowledge.HealthResponse>(JsonOptions, cancellationToken);
            if (health is null)
            {
                return Failure(baseUrl, "API yanıtı okunamadı.");
            }

            if (string.Equals(health.Status, "ok", StringComparison.OrdinalIgnoreCase)
                && string.Equals(health.Service, "EVVARAApi", StringComparison.OrdinalIgnoreCase))
            {
                return new KnowledgeHealthCheckResult
                {
                    Success = true,
                    BaseUrl = baseUrl.ToString(),
                    Message = "EVVARAApi bağlantısı başarılı."
                };
            }

            return Failure(baseUrl, "API health yanıtı beklenen formatta değil.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the token was not cancelled, which means the client's own Timeout
            // fired. A cancellation requested by the caller fails this filter and is not an
            // HttpRequestException. It therefore ends in the general catch and comes back as a
            // failure result rather than propagating.
            return Failure(baseUrl, "API bağlantısı zaman aşımına uğradı.");
        }
        catch (HttpRequestException exception)
        {
            return Failure(baseUrl, "API bağlantısı kurulamadı: " + exception.Message);
        }
        catch (Exception exception)
        {
            // The catch-all keeps the no-throw contract and also receives JsonException from a
            // malformed body.
            return Failure(baseUrl, "API kontrolü sırasında hata oluştu: " + exception.Message);
        }
    }

    /// <summary>
    /// Returns one page of matching solutions. HTTP failures carry their status code, timeouts set
    /// isTimeout, and transport and JSON failures keep the original exception as inner. A
    /// cancellation requested by the caller propagates as the original TaskCanceledException.
    /// </summary>
    public async Task<List<KnowledgeSolutionResponse>> SearchSolutionsAsync(
        KnowledgeSolutionSearchRequest request,
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = ResolveBaseUrl();
        try
        {
            // BuildSearchQuery always returns text starting with '?' that includes page and
            // pageSize, so it is appended to the path directly.
            using var httpRequest = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUrl, "/api/knowledge/solutions/search" + BuildSearchQuery(request)));
            ApplyAuthorization(httpRequest, licenseToken);
            using var response = await HttpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new KnowledgeApiException("Lisans doğrulanamadı.", response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", response.StatusCode);
            }

            // A JSON null body becomes an empty list, so callers never receive null from this
            // method.
            var solutions = await response.Content.ReadFromJsonAsync<List<KnowledgeSolutionResponse>>(JsonOptions, cancellationToken)
                ?? new List<KnowledgeSolutionResponse>();
            // Rewrites relative image links in place against the same base used for this request.
            NormalizeImageUrls(solutions, baseUrl);
            return solutions;
        }
        catch (KnowledgeApiException)
        {
            // Lets the status-code exceptions thrown above leave unchanged, ahead of the handlers
            // that build new exceptions.
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter separates the HttpClient Timeout from caller cancellation. Only the
            // former becomes a timeout KnowledgeApiException; a cancelled token lets the original
            // exception through.
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi yanıt vermiyor.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", innerException: exception);
        }
        catch (System.Text.Json.JsonException exception)
        {
            // Malformed JSON only; a literal null body was already handled by the empty-list
            // fallback.
            throw new KnowledgeApiException("API yanıtı okunamadı.", innerException: exception);
        }
    }

    /// <summary>
    /// Unlike the other single-record calls, a missing record is not an error here: 404 yields
    /// null. 401 is checked first, so an invalid license is never mistaken for a missing record.
    /// </summary>
    public async Task<KnowledgeSolutionResponse?> GetSolutionByIdAsync(
        Guid id,
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = ResolveBaseUrl();
        try
        {
            // A Guid's default string form holds only hex digits and hyphens, so the escaping
            // leaves it unchanged. It gives the same path segment as the {id:D} format used
            // elsewhere.
            using var httpRequest = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUrl, "/api/knowledge/solutions/" + Uri.EscapeDataString(id.ToString())));
            ApplyAuthorization(httpRequest, licenseToken);
            using var response = await HttpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new KnowledgeApiException("Lisans doğrulanamadı.", response.StatusCode);
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", response.StatusCode);
            }

            var solution = await response.Content.ReadFromJsonAsync<KnowledgeSolutionResponse>(JsonOptions, cancellationToken);
            // A literal null body is returned to the caller as null, the same result as a 404,
            // with no exception.
            if (solution is not null)
            {
                NormalizeImageUrls(solution, baseUrl);
            }

            return solution;
        }
        catch (KnowledgeApiException)
        {
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi yanıt vermiyor.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", innerException: exception);
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new KnowledgeApiException("API yanıtı okunamadı.", innerException: exception);
        }
    }

    /// <summary>
    /// Each filter is sent only if it has non-whitespace text, and it is trimmed. Unlike
    /// BuildSearchQuery there are no paging parameters. With no filters the request goes to the
    /// bare path.
    /// </summary>
    public async Task<List<UfsEmmcConfigResponse>> SearchConfigsAsync(
        string? storageType,
        string? brand,
        string? model,
        string? storageVersion,
        string? sourceTool,
        string? keyword,
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = ResolveBaseUrl();
        var query = new List<KeyValuePair<string, string>>();
        AddQueryValue(query, "storageType", storageType);
        AddQueryValue(query, "brand", brand);
        AddQueryValue(query, "model", model);
        AddQueryValue(query, "storageVersion", storageVersion);
        AddQueryValue(query, "sourceTool", sourceTool);
        AddQueryValue(query, "keyword", keyword);
        // Example: storageType " UFS " and brand "A B" with all other filters null give
        // ?storageType=UFS&brand=A%20B. With every filter empty the suffix is the empty string.
        var suffix = query.Count == 0 ? string.Empty : "?" + string.Join("&", query.Select(item => Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value)));

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUrl, "/api/knowledge/configs" + suffix));
            ApplyAuthorization(request, licenseToken);
            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // Shared status mapping for the config endpoints. 401, 409 and 404 get fixed messages;
            // any other non-success gets the text passed here.
            EnsureConfigResponse(response, "Config listesi alınamadı.");
            return await response.Content.ReadFromJsonAsync<List<UfsEmmcConfigResponse>>(JsonOptions, cancellationToken)
                ?? new List<UfsEmmcConfigResponse>();
        }
        catch (KnowledgeApiException)
        {
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi yanıt vermiyor.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", innerException: exception);
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new KnowledgeApiException("API yanıtı okunamadı.", innerException: exception);
        }
    }

    /// <summary>
    /// Uploads one config file with its descriptive fields as multipart form data and returns the
    /// record the server created. A missing or zero-length file raises KnowledgeApiException before
    /// any network use. The required fields are always sent; codename and note are added only when
    /// they hold non-whitespace text.
    /// </summary>
    public async Task<UfsEmmcConfigResponse> UploadConfigAsync(
        string storageType,
        string brand,
        string model,
        string? codename,
        string storageVersion,
        string sourceTool,
        string? note,
        string filePath,
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = ResolveBaseUrl();
        try
        {
            // These local failures are thrown inside the try but pass straight through the
            // KnowledgeApiException rethrow, so callers see them just like server-side errors.
            if (!File.Exists(filePath))
            {
                throw new KnowledgeApiException("Config dosyası bulunamadı.");
            }

            var fileInfo = new FileInfo(filePath);
            // FileInfo.Length is a byte count, so this test catches an empty file.
            if (fileInfo.Length <= 0)
            {
                throw new KnowledgeApiException("Config dosyası boş görünüyor.");
            }

            using var content = new MultipartFormDataContent();
            // StringContent rejects a null string, so these required arguments must not be null.
            // The resulting ArgumentNullException is not among the caught types and reaches the
            // caller unwrapped.
            content.Add(new StringContent(storageType), "storageType");
            content.Add(new StringContent(brand), "brand");
            content.Add(new StringContent(model), "model");
            content.Add(new StringContent(storageVersion), "storageVersion");
            content.Add(new StringContent(sourceTool), "sourceTool");
            if (!string.IsNullOrWhiteSpace(codename))
            {
                content.Add(new StringContent(codename), "codename");
            }

            if (!string.IsNullOrWhiteSpace(note))
            {
                content.Add(new StringContent(note), "note");
            }

            // await using keeps the stream open for the whole send and disposes it when the method
            // leaves, after the response has arrived.
            await using var fileStream = File.OpenRead(filePath);
            using var fileContent = new StreamContent(fileStream);
            // Labels the file part as generic binary data whatever the file's extension.
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The form field is named "file" and carries only the file name, not the local
            // directory path.
            content.Add(fileContent, "file", Path.GetFileName(filePath));

            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl, "/api/knowledge/configs"))
            {
                Content = content
            };
            ApplyAuthorization(request, licenseToken);

            // No completion option is given, so SendAsync buffers the whole response before
            // returning. Receiving that body therefore also falls under the 3-minute limit.
            using var response = await UploadHttpClient.SendAsync(request, cancellationToken);
            // Must run before EnsureConfigResponse, which throws. On a non-success reply it turns
            // the server's body text into the message, falling back to the fixed text when the
            // body is blank. On success it returns the fallback without reading, leaving the body
            // for the JSON read below.
            var error = await ReadErrorAsync(response, cancellationToken, "Config yüklenemedi.");
            // For 401, 409 and 404 the fixed messages win over the server text; only other
            // failures show what ReadErrorAsync returned. Example: a 413 reply with the body "too
            // big" in quotes raises too big with status 413.
            EnsureConfigResponse(response, error);
            // A JSON null body is treated as an unreadable response and keeps the HTTP status.
            return await response.Content.ReadFromJsonAsync<UfsEmmcConfigResponse>(JsonOptions, cancellationToken)
                ?? throw new KnowledgeApiException("API yanıtı okunamadı.", response.StatusCode);
        }
        catch (KnowledgeApiException)
        {
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Uses its own timeout message, reached when the 3-minute UploadHttpClient limit
            // expires rather than by caller cancellation.
            throw new KnowledgeApiException("Config yükleme zaman aşımına uğradı. Dosya büyükse veya bağlantı yavaşsa tekrar deneyin.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            // Appends the transport error's own message, unlike the connection errors of the other
            // methods.
            throw new KnowledgeApiException("Config yükleme sırasında sunucu bağlantısı kesildi: " + exception.Message, innerException: exception);
        }
    }

    /// <summary>
    /// Streams the config file body to destinationPath. Status errors are raised before File.Create
    /// runs, so a rejected request leaves the destination untouched.
    /// </summary>
    public async Task DownloadConfigAsync(Guid id, string destinationPath, string licenseToken, CancellationToken cancellationToken = default)
    {
        var baseUrl = ResolveBaseUrl();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUrl, $"/api/knowledge/configs/{id:D}/download"));
            ApplyAuthorization(request, licenseToken);
            // ResponseHeadersRead keeps the file body out of memory; it is read as a stream and
            // copied below.
            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            EnsureConfigResponse(response, "Config dosyası indirilemedi.");
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            // File.Create replaces any existing file at that path and starts it empty.
            await using var output = File.Create(destinationPath);
            await input.CopyToAsync(output, cancellationToken);
        }
        catch (KnowledgeApiException)
        {
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi yanıt vermiyor.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", innerException: exception);
        }
    }

    /// <summary>
    /// Each specific code is tested before the generic non-success branch, and 2xx replies fall
    /// through with no effect. Used by the config search, upload and download methods.
    /// </summary>
    private static void EnsureConfigResponse(HttpResponseMessage response, string fallbackMessage)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new KnowledgeApiException("Lisans doğrulanamadı.", response.StatusCode);
        }

        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            throw new KnowledgeApiException("Bu config dosyası daha önce yüklenmiş.", response.StatusCode);
        }

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new KnowledgeApiException("Config dosyası bulunamadı.", response.StatusCode);
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new KnowledgeApiException(fallbackMessage, response.StatusCode);
        }
    }

    /// <summary>
    /// Returns text for an error message. Example: a body of "Model is required" wrapped in double
    /// quotes becomes Model is required. An empty or whitespace body yields the fallback. Trim('"')
    /// strips quote characters only at the two ends, so quotes inside the text stay.
    /// </summary>
    private static async Task<string> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken,
        string fallback)
    {
        // Successful replies return at once, so their body is not consumed here.
        if (response.IsSuccessStatusCode)
        {
            return fallback;
        }

        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return string.IsNullOrWhiteSpace(content) ? fallback : content.Trim('"');
    }

    /// <summary>
    /// Posts a new solution as JSON and returns the stored version with absolute image links. A
    /// success reply with a JSON null body is an error here, not a null result.
    /// </summary>
    public async Task<KnowledgeSolutionResponse> CreateSolutionAsync(
        CreateKnowledgeSolutionRequest request,
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = ResolveBaseUrl();
        try
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl, "/api/knowledge/solutions"))
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            ApplyAuthorization(httpRequest, licenseToken);

            using var response = await HttpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new KnowledgeApiException("Lisans doğrulanamadı.", response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", response.StatusCode);
            }

            var solution = await response.Content.ReadFromJsonAsync<KnowledgeSolutionResponse>(JsonOptions, cancellationToken);
            // A 2xx reply must carry a record; null is raised without a status code.
            if (solution is null)
            {
                throw new KnowledgeApiException("API yanıtı okunamadı.");
            }

            NormalizeImageUrls(solution, baseUrl);
            return solution;
        }
        catch (KnowledgeApiException)
        {
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi yanıt vermiyor.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", innerException: exception);
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new KnowledgeApiException("API yanıtı okunamadı.", innerException: exception);
        }
    }

    /// <summary>
    /// Requests the fixed /my list path, with the license token as the only identity sent. It uses
    /// the same status mapping, empty-list fallback and link rewriting as SearchSolutionsAsync.
    /// </summary>
    public async Task<List<KnowledgeSolutionResponse>> GetMySolutionsAsync(
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = ResolveBaseUrl();
        try
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUrl, "/api/knowledge/solutions/my"));
            ApplyAuthorization(httpRequest, licenseToken);
            using var response = await HttpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new KnowledgeApiException("Lisans doğrulanamadı.", response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", response.StatusCode);
            }

            var solutions = await response.Content.ReadFromJsonAsync<List<KnowledgeSolutionResponse>>(JsonOptions, cancellationToken)
                ?? new List<KnowledgeSolutionResponse>();
            NormalizeImageUrls(solutions, baseUrl);
            return solutions;
        }
        catch (KnowledgeApiException)
        {
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi yanıt vermiyor.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", innerException: exception);
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new KnowledgeApiException("API yanıtı okunamadı.", innerException: exception);
        }
    }

    /// <summary>
    /// Status handling and transport errors live in SendArchiveManagementRequestAsync, which
    /// returns only 2xx responses. This method owns that response through its using and only has to
    /// parse it. A JSON null body becomes an empty list.
    /// </summary>
    public async Task<List<KnowledgeSolutionResponse>> GetArchiveLinksForManagementAsync(
        KnowledgeSolutionSearchRequest search,
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        // The send sits outside the try, so its KnowledgeApiException reaches the caller
        // unchanged; only JSON parsing is wrapped below.
        using var response = await SendArchiveManagementRequestAsync(HttpMethod.Get, "/api/knowledge/solutions/archive-links" + BuildSearchQuery(search), licenseToken, cancellationToken);
        try
        {
            return await response.Content.ReadFromJsonAsync<List<KnowledgeSolutionResponse>>(JsonOptions, cancellationToken)
                ?? new List<KnowledgeSolutionResponse>();
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new KnowledgeApiException("Arşiv yönetimi API yanıtı okunamadı.", innerException: exception);
        }
    }

    /// <summary>
    /// Accepts only 204 No Content as confirmation of the delete. Any other 2xx, such as 200, is
    /// raised with its status and a message telling the user to refresh and check the record.
    /// </summary>
    public async Task DeleteArchiveLinkAsync(Guid id, string licenseToken, CancellationToken cancellationToken = default)
    {
        using var response = await SendArchiveManagementRequestAsync(HttpMethod.Delete, $"/api/knowledge/solutions/{id:D}/archive-link", licenseToken, cancellationToken);
        if (response.StatusCode != HttpStatusCode.NoContent)
        {
            throw new KnowledgeApiException("Sunucu silme işlemini doğrulamadı. Yenile ile kayıt durumunu kontrol edin.", response.StatusCode);
        }
    }

    /// <summary>
    /// Sends an archive-management request and returns the response only when it is 2xx; the caller
    /// then owns it and must dispose it. On any other status the response is disposed here and a
    /// KnowledgeApiException is thrown. 401, 403, 404 and 405 have their own messages, and anything
    /// else gets a generic one.
    /// </summary>
    private async Task<HttpResponseMessage> SendArchiveManagementRequestAsync(HttpMethod method, string path, string licenseToken, CancellationToken cancellationToken)
    {
        try
        {
            // The request is disposed when this method returns, while the returned response
            // remains usable by the caller.
            using var request = new HttpRequestMessage(method, new Uri(ResolveBaseUrl(), path));
            ApplyAuthorization(request, licenseToken);
            var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return response;
            }

            // The status code is copied before Dispose so the exception can still report it.
            var statusCode = response.StatusCode;
            response.Dispose();
            // 404 and 405 share one message that covers both a missing record and a server lacking
            // the archive-management routes.
            var message = statusCode switch
            {
                HttpStatusCode.Unauthorized => "Lisans doğrulanamadı.",
                HttpStatusCode.Forbidden => "Bu işlem yalnızca admin/test kullanıcısına açıktır.",
                HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed => "Kayıt bulunamadı veya sunucuda arşiv yönetimi güncellemesi eksik. Yenile ile kontrol edin.",
                _ => "Arşiv yönetimi sunucusuna ulaşılamadı."
            };
            throw new KnowledgeApiException(message, statusCode);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new KnowledgeApiException("Arşiv yönetimi isteği zaman aşımına uğradı.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new KnowledgeApiException("Arşiv yönetimi sunucusuna ulaşılamadı.", innerException: exception);
        }
    }

    /// <summary>
    /// Replaces a solution's fields via PUT with a JSON body. 403 and 404 get their own messages
    /// before the generic non-success branch, and the returned record has absolute image links.
    /// </summary>
    public async Task<KnowledgeSolutionResponse> UpdateSolutionAsync(
        Guid id,
        UpdateKnowledgeSolutionRequest request,
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = ResolveBaseUrl();
        try
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Put, new Uri(baseUrl, "/api/knowledge/solutions/" + Uri.EscapeDataString(id.ToString())))
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            ApplyAuthorization(httpRequest, licenseToken);

            using var response = await HttpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new KnowledgeApiException("Lisans doğrulanamadı.", response.StatusCode);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new KnowledgeApiException("Bu kaydı düzenleme yetkiniz yok.", response.StatusCode);
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new KnowledgeApiException("Kayıt bulunamadı veya erişim yetkiniz yok.", response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", response.StatusCode);
            }

            var solution = await response.Content.ReadFromJsonAsync<KnowledgeSolutionResponse>(JsonOptions, cancellationToken);
            if (solution is null)
            {
                throw new KnowledgeApiException("API yanıtı okunamadı.");
            }

            NormalizeImageUrls(solution, baseUrl);
            return solution;
        }
        catch (KnowledgeApiException)
        {
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi yanıt vermiyor.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", innerException: exception);
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new KnowledgeApiException("API yanıtı okunamadı.", innerException: exception);
        }
    }

    /// <summary>
    /// Runs each local image through KnowledgeImageCompressor.Prepare and adds every result to one
    /// multipart body as a part named "files", then posts them to the solution. All images are
    /// prepared before the request is sent, so if Prepare throws for any path nothing is sent. An
    /// empty list still sends a request with no file parts.
    /// </summary>
    public async Task<KnowledgeSolutionResponse> UploadSolutionImagesAsync(
        Guid id,
        IReadOnlyList<string> imagePaths,
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = ResolveBaseUrl();
        try
        {
            using var content = new MultipartFormDataContent();
            foreach (var path in imagePaths)
            {
                var prepared = KnowledgeImageCompressor.Prepare(path);
                // The byte part belongs to the multipart content and is disposed with it by the
                // using above.
                var imageContent = new ByteArrayContent(prepared.Bytes);
                imageContent.Headers.ContentType = new MediaTypeHeaderValue(prepared.ContentType);
                content.Add(imageContent, "files", prepared.FileName);
            }

            using var httpRequest = new HttpRequestMessage(
                HttpMethod.Post,
                new Uri(baseUrl, "/api/knowledge/solutions/" + Uri.EscapeDataString(id.ToString()) + "/images"))
            {
                Content = content
            };
            ApplyAuthorization(httpRequest, licenseToken);

            using var response = await HttpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new KnowledgeApiException("Lisans doğrulanamadı.", response.StatusCode);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new KnowledgeApiException("Bu kayda görsel ekleme yetkiniz yok.", response.StatusCode);
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new KnowledgeApiException("Kayıt bulunamadı veya erişim yetkiniz yok.", response.StatusCode);
            }

            // A 409 carries a JSON body whose Message, when present, is shown unchanged. A null
            // body or null Message falls back to the fixed duplicate text.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                var duplicate = await response.Content.ReadFromJsonAsync<KnowledgeImageDuplicateResponse>(JsonOptions, cancellationToken);
                throw new KnowledgeApiException(duplicate?.Message ?? "Bu model için aynı veya çok benzer görsel daha önce kullanılmış.", response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new KnowledgeApiException("Görseller yüklenemedi.", response.StatusCode);
            }

            var solution = await response.Content.ReadFromJsonAsync<KnowledgeSolutionResponse>(JsonOptions, cancellationToken);
            if (solution is null)
            {
                throw new KnowledgeApiException("API yanıtı okunamadı.");
            }

            NormalizeImageUrls(solution, baseUrl);
            return solution;
        }
        catch (KnowledgeApiException)
        {
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi yanıt vermiyor.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", innerException: exception);
        }
        catch (InvalidOperationException exception)
        {
            // An InvalidOperationException raised anywhere in the try, including in Prepare, has
            // its own message passed through as the user-facing text.
            throw new KnowledgeApiException(exception.Message, innerException: exception);
        }
        catch (Exception exception)
        {
            // Malformed JSON and caller-requested cancellation match no earlier handler, so they
            // end up here too. Like any other exception, they are reported with the
            // image-preparation message and kept as inner.
            throw new KnowledgeApiException("Görsel hazırlanırken hata oluştu.", innerException: exception);
        }
    }

    /// <summary>
    /// Asks the server whether any image duplicates one already stored for the given brand and
    /// model, without attaching the images to a record. With no paths it returns an empty response
    /// without resolving settings or sending anything. Images are prepared exactly as in
    /// UploadSolutionImagesAsync.
    /// </summary>
    public async Task<KnowledgeImageDuplicateResponse> CheckSolutionImagesAsync(
        string brand,
        string model,
        IReadOnlyList<string> imagePaths,
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        if (imagePaths.Count == 0)
        {
            return new KnowledgeImageDuplicateResponse();
        }

        var baseUrl = ResolveBaseUrl();
        try
        {
            using var content = new MultipartFormDataContent();
            content.Add(new StringContent(brand), "brand");
            content.Add(new StringContent(model), "model");
            foreach (var path in imagePaths)
            {
                var prepared = KnowledgeImageCompressor.Prepare(path);
                var imageContent = new ByteArrayContent(prepared.Bytes);
                imageContent.Headers.ContentType = new MediaTypeHeaderValue(prepared.ContentType);
                content.Add(imageContent, "files", prepared.FileName);
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl, "/api/knowledge/solutions/images/check-duplicates"))
            {
                Content = content
            };
            ApplyAuthorization(request, licenseToken);

            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new KnowledgeApiException("Lisans doğrulanamadı.", response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                // Other non-success replies use the server's body text when there is any, via
                // ReadErrorAsync. The 401 case above keeps its fixed message.
                throw new KnowledgeApiException(
                    await ReadErrorAsync(response, cancellationToken, "Görsel tekrar kontrolü yapılamadı."),
                    response.StatusCode);
            }

            var result = await response.Content.ReadFromJsonAsync<KnowledgeImageDuplicateResponse>(JsonOptions, cancellationToken);
            // A null body is an error, so a successful call always returns a response object.
            return result ?? throw new KnowledgeApiException("Görsel kontrol yanıtı okunamadı.");
        }
        catch (KnowledgeApiException)
        {
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new KnowledgeApiException("Görsel kontrolü zaman aşımına uğradı.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", innerException: exception);
        }
        catch (InvalidOperationException exception)
        {
            // There is no JsonException handler here, so malformed JSON, like caller cancellation,
            // leaves this method as the original exception.
            throw new KnowledgeApiException(exception.Message, innerException: exception);
        }
    }

    /// <summary>
    /// Posts feedback about one solution and returns the solution as the server now stores it, with
    /// absolute image links. 403 has its own message saying feedback cannot be given for this
    /// record.
    /// </summary>
    public async Task<KnowledgeSolutionResponse> SubmitSolutionFeedbackAsync(
        Guid id,
        KnowledgeSolutionFeedbackRequest request,
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = ResolveBaseUrl();
        try
        {
            using var httpRequest = new HttpRequestMessage(
                HttpMethod.Post,
                new Uri(baseUrl, "/api/knowledge/solutions/" + Uri.EscapeDataString(id.ToString()) + "/feedback"))
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            ApplyAuthorization(httpRequest, licenseToken);

            using var response = await HttpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new KnowledgeApiException("Lisans doğrulanamadı.", response.StatusCode);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new KnowledgeApiException("Bu çözüm için geri bildirim verilemez.", response.StatusCode);
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new KnowledgeApiException("Kayıt bulunamadı veya erişim yetkiniz yok.", response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new KnowledgeApiException("Geri bildirim gönderilemedi.", response.StatusCode);
            }

            var solution = await response.Content.ReadFromJsonAsync<KnowledgeSolutionResponse>(JsonOptions, cancellationToken);
            if (solution is null)
            {
                throw new KnowledgeApiException("API yanıtı okunamadı.");
            }

            NormalizeImageUrls(solution, baseUrl);
            return solution;
        }
        catch (KnowledgeApiException)
        {
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi yanıt vermiyor.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", innerException: exception);
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new KnowledgeApiException("API yanıtı okunamadı.", innerException: exception);
        }
    }

    /// <summary>
    /// Sends panic analysis feedback and returns the server's response model. No image-link
    /// rewriting applies, and a null body raises an exception that keeps the HTTP status.
    /// </summary>
    public async Task<PanicAnalysisFeedbackResponse> SubmitPanicAnalysisFeedbackAsync(
        CreatePanicAnalysisFeedbackRequest request,
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = ResolveBaseUrl();
        try
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl, "/api/knowledge/panic-feedback"))
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            ApplyAuthorization(httpRequest, licenseToken);

            using var response = await HttpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new KnowledgeApiException("Lisans doğrulanamadı.", response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new KnowledgeApiException("Panic analiz geri bildirimi gönderilemedi.", response.StatusCode);
            }

            return await response.Content.ReadFromJsonAsync<PanicAnalysisFeedbackResponse>(JsonOptions, cancellationToken)
                ?? throw new KnowledgeApiException("API yanıtı okunamadı.", response.StatusCode);
        }
        catch (KnowledgeApiException)
        {
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi yanıt vermiyor.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", innerException: exception);
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new KnowledgeApiException("API yanıtı okunamadı.", innerException: exception);
        }
    }

    /// <summary>
    /// Follows the same flow as SubmitPanicAnalysisFeedbackAsync for Android fault feedback; only
    /// the path, types and error text differ.
    /// </summary>
    public async Task<AndroidFaultFeedbackResponse> SubmitAndroidFaultFeedbackAsync(
        CreateAndroidFaultFeedbackRequest request,
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = ResolveBaseUrl();
        try
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl, "/api/knowledge/android-fault-feedback"))
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            ApplyAuthorization(httpRequest, licenseToken);

            using var response = await HttpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new KnowledgeApiException("Lisans doğrulanamadı.", response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new KnowledgeApiException("Android arıza geri bildirimi gönderilemedi.", response.StatusCode);
            }

            return await response.Content.ReadFromJsonAsync<AndroidFaultFeedbackResponse>(JsonOptions, cancellationToken)
                ?? throw new KnowledgeApiException("API yanıtı okunamadı.", response.StatusCode);
        }
        catch (KnowledgeApiException)
        {
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi yanıt vermiyor.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", innerException: exception);
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new KnowledgeApiException("API yanıtı okunamadı.", innerException: exception);
        }
    }

    /// <summary>
    /// Deletes one image of one solution. Any 2xx counts as success and the body is not read; 403
    /// and 404 get their own messages.
    /// </summary>
    public async Task DeleteSolutionImageAsync(
        Guid solutionId,
        Guid imageId,
        string licenseToken,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = ResolveBaseUrl();
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Delete,
                new Uri(baseUrl, "/api/knowledge/solutions/" + Uri.EscapeDataString(solutionId.ToString()) + "/images/" + Uri.EscapeDataString(imageId.ToString())));
            ApplyAuthorization(request, licenseToken);

            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new KnowledgeApiException("Lisans doğrulanamadı.", response.StatusCode);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new KnowledgeApiException("Bu görseli silme yetkiniz yok.", response.StatusCode);
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new KnowledgeApiException("Görsel bulunamadı veya erişim yetkiniz yok.", response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new KnowledgeApiException("Görsel silinemedi.", response.StatusCode);
            }
        }
        catch (KnowledgeApiException)
        {
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi yanıt vermiyor.", isTimeout: true, innerException: exception);
        }
        catch (HttpRequestException exception)
        {
            throw new KnowledgeApiException("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", innerException: exception);
        }
    }

    /// <summary>
    /// Reads settings through the factory on every call and trims surrounding whitespace from the
    /// address. A blank setting and a value that does not parse as an absolute URI both fall back
    /// to the same fixed default address. Bad configuration therefore never throws here.
    /// </summary>
    private Uri ResolveBaseUrl()
    {
        var settings = _settingsFactory();
        var configuredUrl = string.IsNullOrWhiteSpace(settings.KnowledgeApiBaseUrl)
            ? "https://knowledge-api.example"
            : settings.KnowledgeApiBaseUrl.Trim();

        return Uri.TryCreate(configuredUrl, UriKind.Absolute, out var uri)
            ? uri
            : new Uri("https://knowledge-api.example");
    }

    /// <summary>
    /// Applies the single-record overload to each solution in turn.
    /// </summary>
    private static void NormalizeImageUrls(IEnumerable<KnowledgeSolutionResponse> solutions, Uri baseUrl)
    {
        foreach (var solution in solutions)
        {
            NormalizeImageUrls(solution, baseUrl);
        }
    }

    /// <summary>
    /// Rewrites each image's Url and ContentUrl in place when the value is non-blank and not
    /// already absolute; absolute and blank values stay as they are. The leading slash is trimmed
    /// so the relative path is appended to the base path instead of replacing it. Example: with
    /// base path "/app/", the link "/img/1.png" becomes "/app/img/1.png" on the base host. If the
    /// base path has no trailing slash, its last segment is replaced instead.
    /// </summary>
    private static void NormalizeImageUrls(KnowledgeSolutionResponse solution, Uri baseUrl)
    {
        foreach (var image in solution.Images)
        {
            if (!string.IsNullOrWhiteSpace(image.Url) && !Uri.TryCreate(image.Url, UriKind.Absolute, out _))
            {
                image.Url = new Uri(baseUrl, image.Url.TrimStart('/')).ToString();
            }
        }

        foreach (var image in solution.Images)
        {
            if (!string.IsNullOrWhiteSpace(image.ContentUrl) && !Uri.TryCreate(image.ContentUrl, UriKind.Absolute, out _))
            {
                image.ContentUrl = new Uri(baseUrl, image.ContentUrl.TrimStart('/')).ToString();
            }
        }
    }

    /// <summary>
    /// Builds a failed health result that still reports the address that was tried.
    /// </summary>
    private static KnowledgeHealthCheckResult Failure(Uri baseUrl, string message)
    {
        return new KnowledgeHealthCheckResult
        {
            Success = false,
            BaseUrl = baseUrl.ToString(),
            Message = message
        };
    }

    /// <summary>
    /// Builds the query string for solution searches and archive-link listing. Page and PageSize
    /// are clamped to at least 1 and always sent first; text filters follow only when non-blank,
    /// and every key and value is percent-escaped. Example: Page 0, PageSize 20, Brand " A&amp;B "
    /// and nothing else give ?page=1&amp;pageSize=20&amp;brand=A%26B.
    /// </summary>
    private static string BuildSearchQuery(KnowledgeSolutionSearchRequest request)
    {
        var values = new List<KeyValuePair<string, string>>
        {
            new("page", Math.Max(1, request.Page).ToString()),
            new("pageSize", Math.Max(1, request.PageSize).ToString())
        };

        AddQueryValue(values, "brand", request.Brand);
        AddQueryValue(values, "model", request.Model);
        AddQueryValue(values, "codename", request.Codename);
        AddQueryValue(values, "softwareVersion", request.SoftwareVersion);
        AddQueryValue(values, "issueCategory", request.IssueCategory);
        AddQueryValue(values, "keyword", request.Keyword);

        return "?" + string.Join("&", values.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value)));
    }

    /// <summary>
    /// Skips null, empty and whitespace-only values so absent filters add no key, and trims the
    /// values it keeps. The order of the calls sets the order of parameters in the query.
    /// </summary>
    private static void AddQueryValue(List<KeyValuePair<string, string>> values, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            values.Add(new KeyValuePair<string, string>(key, value.Trim()));
        }
    }

    /// <summary>
    /// A blank token leaves the request without an Authorization header. Other tokens are trimmed
    /// and sent as a Bearer credential.
    /// </summary>
    private static void ApplyAuthorization(HttpRequestMessage request, string licenseToken)
    {
        if (string.IsNullOrWhiteSpace(licenseToken))
        {
            return;
        }

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", EncodeBearerToken(licenseToken.Trim()));
    }

    /// <summary>
    /// Passes a token through unchanged when IsBearerTokenSafe accepts every character. Otherwise
    /// its UTF-8 bytes are sent as unpadded base64url behind the fixed prefix u64. Example: "ab c"
    /// contains a space, its bytes give base64 YWIgYw==, the padding is removed and the result is
    /// u64.YWIgYw.
    /// </summary>
    private static string EncodeBearerToken(string token)
    {
        if (IsBearerTokenSafe(token))
        {
            return token;
        }

        var bytes = Encoding.UTF8.GetBytes(token);
        // '+' and '/' become '-' and '_' and trailing '=' is dropped. This yields the base64url
        // alphabet, whose characters all pass IsBearerTokenSafe.
        var encoded = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return "u64." + encoded;
    }

    /// <summary>
    /// True only if every character is an ASCII letter, an ASCII digit or one of - . _ ~ + / =.
    /// Spaces, non-ASCII letters and other punctuation make it false. An empty string would pass,
    /// but ApplyAuthorization never passes one.
    /// </summary>
    private static bool IsBearerTokenSafe(string token)
    {
        return token.All(c =>
            (c >= 'A' && c <= 'Z')
            || (c >= 'a' && c <= 'z')
            || (c >= '0' && c <= '9')
            || c == '-' || c == '.' || c == '_' || c == '~' || c == '+' || c == '/' || c == '=');
    }

    /// <summary>
    /// A separate client with a 20-second Timeout, used only by SubmitPanicArchiveAsync.
    /// </summary>
    private static readonly HttpClient ArchiveHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Posts a panic archive payload and reports the outcome as a bool instead of throwing for
    /// status codes. Any non-2xx reply gives false, and a 2xx reply counts only if its JSON body
    /// has a non-empty Id. There are no catch blocks, so transport errors, timeouts and JSON errors
    /// reach the caller as the original exceptions.
    /// </summary>
    public async Task<bool> SubmitPanicArchiveAsync(
        SelriZa.PanicArchive.PanicArchivePayload payload,
        string token, CancellationToken ct)
    {
        using var req = new System.Net.Http.HttpRequestMessage(
            System.Net.Http.HttpMethod.Post,
            new Uri(ResolveBaseUrl(), "/api/knowledge/panic-archive"))
        {
            // Serialized without the class's JsonOptions, so the library's default JSON settings
            // apply to this payload.
            Content = System.Net.Http.Json.JsonContent.Create(payload)
        };
        ApplyAuthorization(req, token);

        using var resp = await ArchiveHttp.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode) return false;

        // Also read without JsonOptions, so the library's defaults for reading apply.
        var body = await resp.Content
            .ReadFromJsonAsync<ArchiveAcknowledgement>(ct);
        // A body without an id leaves Id as Guid.Empty, which counts as not acknowledged.
        return body is not null && body.Id != Guid.Empty;
    }

    /// <summary>
    /// Only the Id of the server's reply is read; other JSON properties are ignored.
    /// </summary>
    private sealed record ArchiveAcknowledgement(Guid Id);
}
