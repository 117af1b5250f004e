/*
 * Scores a URL's phishing risk by combining a local keyword-and-host scoring pass with a
 * VirusTotal lookup, and falls back to a simulated pattern check when VirusTotal gives no usable
 * answer. CheckUrlWithAIAsync drives the flow: it turns the URL into a cache key, runs the local
 * pass, and queries VirusTotal, either fetching an existing report or submitting the URL and
 * polling. It then merges the verdicts, probes reachability with a HEAD request and may raise the
 * label. Each step yields an AiResult with a 0–100 score and a label of SAFE, SUSPICIOUS, PHISHING
 * or Error. A process-wide cache keeps only verdicts that VirusTotal answered for, and ClearCache
 * empties it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace OutlookProtection
{
    /// <summary>
    /// All state is static and shared by every caller. Two concurrent misses on the same key both
    /// run the full check, and the later cache write overwrites the earlier one.
    /// </summary>
    public static class AIManager
    {
        // Simple memo cache, this avoids repeat network calls during the same session
        private static readonly ConcurrentDictionary<string, AiResult> _cache = new ConcurrentDictionary<string, AiResult>(StringComparer.Ordinal);

        // A list of known safe domains to prevent false positives
        private static readonly string[] KnownSafeDomains = new[]
        {
            "microsoft.com", "google.com", "outlook.com", "office.com",
            "github.com", "paypal.com", "apple.com", "amazon.com", "linkedin.com",
            "facebook.com", "twitter.com", "instagram.com", "surveymonkey.com",
            "payfast.io"
        };

        // Runtime-loaded VirusTotal API key
        private static string VirusTotalApiKey
        {
            // The stored settings are reloaded on every read. The property is read twice per
            // VirusTotal query, once for the blank check and once for the request header.
            get
            {
                // Forces refresh to pull the new API key from settings without restarting the Outlook client
                OutlookProtection.Properties.Settings.Default.Reload();
                return OutlookProtection.Properties.Settings.Default.VirusTotalApiKey;
            }
        }

        private static bool IsKnownSafeDomain(string host)
        {
            // A null or blank host never matches. Otherwise the whole host or a dot-prefixed
            // suffix must match a listed entry, case-insensitively, so a subdomain of an entry
            // passes. A host that merely ends with an entry's text without the dot does not pass.
            if (string.IsNullOrWhiteSpace(host)) return false;
            host = host.Trim().ToLowerInvariant();
            foreach (var safe in KnownSafeDomains)
            {
                // Check for exact match or subdomain of a safe domain
                if (string.Equals(host, safe, StringComparison.OrdinalIgnoreCase))
                    return true;

                if (host.EndsWith("." + safe, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Analyzes a URL for phishing, malware, and suspicious activity using both local heuristics and remote service checks.
        /// </summary>
        /// <param name="url">The URL to analyze, must include protocol (http:// or https://)</param>
        /// <param name="visibleText">Optional visible text from the email associated with the URL, used for heuristics</param>
        /// <param name="senderDomain">Optional sender domain from the email, used for heuristics</param>
        public static async Task<AiResult> AnalyzeUrlAsync(string url, string visibleText = null, string senderDomain = null)
        {
            // Only forwards to CheckUrlWithAIAsync, so both entry points share the same cache and
            // merge rules.
            return await CheckUrlWithAIAsync(url, visibleText, senderDomain);
        }

        // Normalizes a URL to a consistent cache key by ensuring it has a protocol and trimming whitespace; paths and queries keep their case
        private static string NormalizeForKey(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return url;
            return AddProtocolIfMissing(url).Trim();
        }

        // Analyzes the URL; visible text & sender domain are optional heuristics
        public static async Task<AiResult> CheckUrlWithAIAsync(string url, string visibleText = null, string senderDomain = null)
        {
            try
            {
                // Blank input returns an Error result before the cache or the network is touched.
                if (string.IsNullOrWhiteSpace(url))
                    return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = "Empty URL" };

                // Normalize key to avoid duplicate entries and cache misses for same logical URL
                string normalizedKey = NormalizeForKey(url);

                // Return cached if available
                if (_cache.TryGetValue(normalizedKey, out var cached)) return cached;

                // Always run local heuristics synchronously (fast)
                var heur = RunLocalHeuristics(normalizedKey, visibleText, senderDomain);

                // Query VirusTotal (authoritative remote source)
                var vt = await QueryVirusTotalGetReportAsync(normalizedKey);

                // Merge logic (prefer VirusTotal for 'real' threat intel)
                AiResult merged = heur;

                // A VirusTotal PHISHING verdict always wins, SUSPICIOUS keeps whichever score is
                // higher, and SAFE replaces the local result only when the local score is under
                // 30. Example: a local 36 (labelled SAFE) with VirusTotal SAFE keeps the local
                // result at 36, while a local 24 takes VirusTotal's 0.
                if (vt != null && vt.RiskLabel != "Error")
                {
                    if (vt.RiskLabel == "PHISHING") merged = vt;
                    else if (vt.RiskLabel == "SUSPICIOUS") merged = vt.RiskScore > heur.RiskScore ? vt : heur;
                    else if (vt.RiskLabel == "SAFE" && heur.RiskScore < 30) merged = vt;
                }
                else
                {
                    // VirusTotal unavailable: fall back to the simulated pattern check
                    var sim = await SimulateRemoteAiCallAsync(normalizedKey, visibleText, senderDomain);
                    // The simulated result replaces the current one only with a strictly higher
                    // score, so ties keep the local result.
                    if (sim != null && sim.RiskLabel != "Error")
                        merged = sim.RiskScore > merged.RiskScore ? sim : merged;
                }

                // If the final verdict is SAFE but host appears unreachable (DNS/TCP failure), treat as suspicious unless VT confirmed SAFE.
                bool reachable = await IsUrlReachableAsync(normalizedKey);
                // merged can be the very object returned by the local pass or by VirusTotal, so
                // these assignments change that object. A SAFE verdict on an unreachable host
                // drops to SUSPICIOUS at 50 unless VirusTotal itself said SAFE, in which case only
                // a note is appended.
                if (!reachable && merged.RiskLabel == "SAFE")
                {
                    if (vt == null || vt.RiskLabel != "SAFE")
                    {
                        merged.RiskScore = 50;
                        merged.RiskLabel = "SUSPICIOUS";
                        merged.Details += " | Domain unreachable";
                    }
                    else
                    {
                        merged.Details += " | Local unreachable but VT confirms SAFE";
                    }
                }

                // If VirusTotal not available or vt explicitly absent, escalate on unreachable.
                bool vtAvailable = vt != null && vt.RiskLabel != "Error";
                // When VirusTotal failed and the host did not respond, only a SAFE label is
                // raised, to at least 60. The else-if branch that follows requires a VirusTotal
                // answer.
                if (!vtAvailable && !reachable)
                {
                    // No VT and DNS/TCP unreachable -> suspicious
                    if (merged.RiskLabel == "SAFE")
                    {
                        merged.RiskScore = Math.Max(merged.RiskScore, 60);
                        merged.RiskLabel = "SUSPICIOUS";
                        merged.Details += " | Domain unreachable (VT not available)";
                    }
                }
                else if ((merged.Details.Contains("Unreachable host") || merged.BrowserError) && vtAvailable)
                {
                    // Browser navigation failed (timeout/SSL) -> escalate to PHISHING
                    merged.RiskScore = Math.Max(merged.RiskScore, 85);
                    // Escalation to at least 85 needs a VirusTotal answer plus a failure signal:
                    // either the text 'Unreachable host' in Details or the BrowserError flag that
                    // MergeWithBrowserError sets.
                    merged.RiskLabel = "PHISHING";
                    merged.Details += " | Browser navigation failed (high risk)";
                }

                // Cache only what VirusTotal answered for, so a failed lookup is asked again next time, and return
                if (vtAvailable) _cache[normalizedKey] = merged;
                // Nothing is cached when VirusTotal failed, so a missing key, rate limit or
                // timeout is retried on the next call with the same key.
                return merged;
            }
            catch (Exception ex)
            {
                // Any exception becomes an Error result with score 0 and is never cached.
                return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = ex.Message };
            }
        }

        /// <summary>
        /// Scores a bare URL with the local rules only, so the visible-text and sender adjustments
        /// never apply. An exception or a null result gives 0.
        /// </summary>
        private static int CalculateRiskScore(string url)
        {
            try
            {
                // Reuse the unified risk logic without visible text/sender heuristics
                var res = RunLocalHeuristics(url, null, null);
                return res?.RiskScore ?? 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Works in up to three steps: GET an existing URL report, POST the URL for analysis on a
        /// 404, then poll that analysis until it completes. Every failure comes back as an Error
        /// result with score 0 rather than an exception, and the merge treats that as VirusTotal
        /// being unavailable.
        /// </summary>
        private static async Task<AiResult> QueryVirusTotalGetReportAsync(string url)
        {
            // If key missing, return Error so merge can handle gracefully
            if (string.IsNullOrWhiteSpace(VirusTotalApiKey))
                return new AiResult { RiskLabel = "Error", Details = "VirusTotal API key not configured (set in app settings)" };

            try
            {
                // Ensure the submission exactly matches the normalized URL (with protocol)
                string urlToCheck = AddProtocolIfMissing(url);

                // 1. Builds Base64 (URL-safe, no padding)
                var urlBytes = System.Text.Encoding.UTF8.GetBytes(urlToCheck);
                // VirusTotal v3 identifies a URL by its unpadded URL-safe Base64: '=' padding is
                // trimmed, '+' becomes '-' and '/' becomes '_'. The bytes must match the submitted
                // URL exactly, which is why the protocol is added first.
                var encoded = Convert.ToBase64String(urlBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

                using (var client = new HttpClient())
                {
                    // One HttpClient per query carries the API key header on the GET, the POST and
                    // every poll.
                    client.DefaultRequestHeaders.Add("x-apikey", VirusTotalApiKey);

                    // 2. Tries to get existing report first, less load on VirusTotal API if URL already analyzed
                    var getResp = await client.GetAsync($"https://www.virustotal.com/api/v3/urls/{encoded}");
                    // The body is read before the status is checked so that error results can
                    // quote it.
                    var getBody = await getResp.Content.ReadAsStringAsync();

                    // If no report is available (404), submit the URL for analysis
                    if (getResp.IsSuccessStatusCode)
                    {
                        // A success response is the stored URL object, whose engine counts sit
                        // under last_analysis_stats.
                        return ParseVirusTotalReport(getBody, isAnalysis: false);
                    }
                    else if (getResp.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // Submit the exact normalized URL (with protocol) so VirusTotal analyzes our target
                        var formValues = new[] { new KeyValuePair<string, string>("url", urlToCheck) };
                        var content = new FormUrlEncodedContent(formValues);
                        // The submission returns an analysis object rather than a verdict. Its
                        // data.id is what the polling loop asks about.
                        var postResp = await client.PostAsync("https://www.virustotal.com/api/v3/urls", content);
                        var postBody = await postResp.Content.ReadAsStringAsync();

                        if (!postResp.IsSuccessStatusCode)
                        {
                            // A 429 on submission gets its own message, and any other failure
                            // quotes the status and body.
                            if (postResp.StatusCode == (HttpStatusCode)429)
                                return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = "VirusTotal: rate limit exceeded" };

                            return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = $"VirusTotal submission failed: HTTP {postResp.StatusCode} - {postBody}" };
                        }

                        // Parse analysis ID
                        var postObj = JObject.Parse(postBody);
                        string analysisId = postObj["data"]?["id"]?.ToString();
                        if (string.IsNullOrEmpty(analysisId))
                            return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = "VirusTotal: failed to get analysis ID" };

                        // 3. POLLING: Waits until VirusTotal finishes scanning
                        int maxAttempts = 10; // Approx 30-40s max wait
                        // Each wait adds 1000 ms, so the waits run 3, 4, … 12 seconds. Ten
                        // unfinished attempts therefore sleep 75 seconds in total before the
                        // timeout result.
                        int delayMs = 3000;   // Start delay of 3s
                        int attempt = 0;
                        while (attempt < maxAttempts)
                        {
                            var analysisResp = await client.GetAsync($"https://www.virustotal.com/api/v3/analyses/{analysisId}");
                            var analysisBody = await analysisResp.Content.ReadAsStringAsync();

                            // A 429 or 5xx response waits and uses up an attempt. Any other
                            // non-success status ends polling with an Error that quotes the body.
                            if (!analysisResp.IsSuccessStatusCode)
                            {
                                // Transient HTTP errors (like 500 or 429) will retry
                                if (analysisResp.StatusCode == (HttpStatusCode)429 || (int)analysisResp.StatusCode >= 500)
                                {
                                    await Task.Delay(delayMs);
                                    delayMs += 1000;
                                }
                                else
                                {
                                    return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = $"VirusTotal analysis HTTP {analysisResp.StatusCode} - {analysisBody}" };
                                }
                            }
                            else
                            {
                                var analysisObj = JObject.Parse(analysisBody);
                                string status = analysisObj["data"]?["attributes"]?["status"]?.ToString();

                                // Only 'completed' is parsed, with its counts under
                                // data.attributes.stats. 'queued' and 'in-progress' wait, and any
                                // other status, including a missing one, ends with an Error.
                                if (status == "completed")
                                {
                                    return ParseVirusTotalReport(analysisBody, isAnalysis: true);
                                }
                                else if (status == "queued" || status == "in-progress")
                                {
                                    // Wait and loop again
                                    await Task.Delay(delayMs);
                                    delayMs += 1000;
                                }
                                else
                                {
                                    return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = "VirusTotal analysis status: " + status };
                                }
                            }
                            // Every pass counts, whether it waited on an HTTP error or on a
                            // pending status.
                            attempt++;
                        }

                        return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = "VirusTotal: timed out waiting for analysis (consider increasing max attempts or delays)" };
                    }

                    // Check for throttling (429) on GET in case of no report available
                    if (getResp.StatusCode == (HttpStatusCode)429)
                        return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = "VirusTotal: rate limit exceeded" };

                    // Reached only when the GET was neither a success nor a 404. A 429 or 401 gets
                    // a named message, and anything else quotes the status and body.
                    if (getResp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = "VirusTotal: invalid API key (401 Unauthorized)" };

                    return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = $"VirusTotal initial GET HTTP {getResp.StatusCode} - {getBody}" };
                }
            }
            catch (Exception ex)
            {
                return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = ex.Message };
            }
        }

        // Parses the VirusTotal report JSON to extract relevant information and determine risk score and label.
        private static AiResult ParseVirusTotalReport(string body, bool isAnalysis)
        {
            try
            {
                var obj = JObject.Parse(body);
                var statsToken = isAnalysis
                    ? obj["data"]?["attributes"]?["stats"]
                    : obj["data"]?["attributes"]?["last_analysis_stats"];

                if (statsToken != null)
                {
                    // A missing count reads as 0. One malicious engine is enough for PHISHING at
                    // 95; otherwise any suspicious engine gives SUSPICIOUS at 60. Example:
                    // malicious 0 and suspicious 2 give SUSPICIOUS 60, and all zeros give SAFE 0.
                    int malicious = statsToken.Value<int?>("malicious") ?? 0;
                    int suspicious = statsToken.Value<int?>("suspicious") ?? 0;

                    if (malicious > 0)
                        return new AiResult { RiskScore = 95, RiskLabel = "PHISHING", Details = $"VirusTotal: {malicious} engines flagged malicious" };
                    if (suspicious > 0)
                        return new AiResult { RiskScore = 60, RiskLabel = "SUSPICIOUS", Details = $"VirusTotal: {suspicious} engines flagged suspicious" };

                    return new AiResult { RiskScore = 0, RiskLabel = "SAFE", Details = "VirusTotal: clean" };
                }

                // A report with no stats object is an Error rather than SAFE, so the merge ignores
                // it.
                return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = "VirusTotal: no stats in report" };
            }
            catch (Exception ex)
            {
                return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = "VT parse error: " + ex.Message };
            }
        }

        // Quick HEAD check to determine if a domain is reachable (DNS + TCP). Does not fetch page content.
        private static async Task<bool> IsUrlReachableAsync(string url)
        {
            try
            {
                string normalized = AddProtocolIfMissing(url);
                using (var client = new HttpClient())
                {
                    // A timeout surfaces as an exception, which the catch below turns into
                    // unreachable.
                    client.Timeout = TimeSpan.FromSeconds(10);

                    // Try HEAD first to avoid content transfer
                    var req = new HttpRequestMessage(HttpMethod.Head, normalized);
                    // Any 4xx or 5xx answer, including a server refusing HEAD, counts as
                    // unreachable just like a network failure.
                    var resp = await client.SendAsync(req);
                    // Only 2xx and 3xx responses count as reachable
                    return ((int)resp.StatusCode) >= 200 && ((int)resp.StatusCode) < 400;
                }
            }
            catch (Exception)
            {
                // Treat any DNS/TCP error as unreachable
                return false;
            }
        }

        /// <summary>
        /// Adds points per rule, clamps the total to 0–100, then labels it: 80 or more is PHISHING,
        /// 50 or more is SUSPICIOUS, anything lower is SAFE. Example: 'example.net/login/verify'
        /// with visible text 'Verify your account' scores 12+12 from the URL and 30+30 from the
        /// text. That is 84 in all, so PHISHING.
        /// </summary>
        private static AiResult RunLocalHeuristics(string url, string visibleText, string senderDomain)
        {
            var result = new AiResult { RiskScore = 0, RiskLabel = "SAFE", Details = "Local heuristics" };
            try
            {
                var normalized = AddProtocolIfMissing(url).ToLowerInvariant();
                string host = string.Empty;

                // Keyword checks
                string[] keywords = { "login", "secure", "verify", "account", "update", "signin", "confirm", "password", "reset", "continue", "authenticate", "security" };
                // Each keyword counts once however often it appears. It is searched in the whole
                // lower-cased URL, host and query included.
                foreach (var k in keywords)
                    if (normalized.Contains(k)) result.RiskScore += 12;

                // Visible text heuristics
                if (!string.IsNullOrWhiteSpace(visibleText))
                {
                    var vt = visibleText.ToLowerInvariant();
                    // Visible text uses the same keywords at 30 each, so two hits alone reach
                    // SUSPICIOUS at 60.
                    foreach (var k in keywords)
                        if (vt.Contains(k)) result.RiskScore += 30; // Sender-controlled text should weigh more
                }

                // Host checks
                if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
                {
                    // host is kept for the sender check below and stays empty when the URL does
                    // not parse, which skips that check.
                    host = uri.Host;

                    // Bail early if this is a known safe domain
                    if (IsKnownSafeDomain(host))
                    {
                        // Force a clean pass
                        result.RiskScore = 0;
                        // A listed host discards every point gathered so far, including
                        // visible-text points. It also skips the remaining rules and the label
                        // thresholds.
                        result.RiskLabel = "SAFE";
                        result.Details = "Known safe domain";
                        return result;
                    }

                    // IP detection
                    if (System.Net.IPAddress.TryParse(host, out _))
                        result.RiskScore += 30;

                    // Six or more dot-separated labels, as in 'a.b.c.d.example.org', add 12.
                    if (host.Split('.').Length >= 6)
                        result.RiskScore += 12;

                    // A path longer than 200 characters adds 10.
                    if (!string.IsNullOrEmpty(uri.AbsolutePath) && uri.AbsolutePath.Length > 200)
                        result.RiskScore += 10;
                }
                else
                {
                    // Non-absolute or malformed URLs are treated as suspicious
                    result.RiskScore += 20;
                }

                // Sender domain mismatch check
                if (!string.IsNullOrWhiteSpace(senderDomain) && !string.IsNullOrEmpty(host))
                {
                    try
                    {
                        var sender = senderDomain.ToLowerInvariant();
                        // There is no penalty when host and sender are equal or one is a subdomain
                        // of the other. Host 'mail.example.org' with sender 'example.org' passes,
                        // while sender 'example.net' adds 10.
                        if (!(host == sender || host.EndsWith("." + sender) || sender.EndsWith("." + host)))
                            result.RiskScore += 10;
                    }
                    catch { }
                }

                // Example: five URL keywords plus three text keywords give 60+90=150, which is
                // stored as 100.
                if (result.RiskScore < 0) result.RiskScore = 0;
                if (result.RiskScore > 100) result.RiskScore = 100;

                // Normalize thresholds
                result.RiskLabel = result.RiskScore >= 80 ? "PHISHING" : (result.RiskScore >= 50 ? "SUSPICIOUS" : "SAFE");

                result.Details += $" | heuristics score {result.RiskScore}";
            }
            catch (Exception ex)
            {
                // A failure inside the rules returns Error with score 0, which the merge then
                // compares against as a plain result.
                result.RiskScore = 0;
                result.RiskLabel = "Error";
                result.Details = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Waits 700 ms, then matches fixed substrings of the lower-cased URL. The first group
        /// gives PHISHING at 95, login-like words give SUSPICIOUS at 60, and anything else is SAFE
        /// at 0.
        /// </summary>
        private static async Task<AiResult> SimulateRemoteAiCallAsync(string url, string visibleText, string senderDomain)
        {
            try
            {
                await Task.Delay(700);
                var u = url.ToLowerInvariant();

                var r = new AiResult();
                if (u.Contains("paypal-login") || u.Contains("paypa1") || u.Contains("banksecure") || u.Contains("secure-login"))
                {
                    r.RiskScore = 95;
                    r.RiskLabel = "PHISHING";
                    r.Details = "Pattern suggests credential harvesting site (simulated)";
                }
                else if (u.Contains("login") || u.Contains("confirm") || u.Contains("account") || u.Contains("verify"))
                {
                    r.RiskScore = 60;
                    r.RiskLabel = "SUSPICIOUS";
                    r.Details = "Contains login-like keywords (simulated)";
                }
                else
                {
                    r.RiskScore = 0;
                    r.RiskLabel = "SAFE";
                    r.Details = "No obvious phishing pattern (simulated)";
                }

                return r;
            }
            catch (Exception ex)
            {
                return new AiResult { RiskScore = 0, RiskLabel = "Error", Details = ex.Message };
            }
        }

        private static string AddProtocolIfMissing(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return url;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return "https://" + url;
            return url;
        }

        // Marks AiResult as having a browser error and escalates risk scoring
        public static AiResult MergeWithBrowserError(AiResult ai, string browserErrorMessage)
        {
            // A null input becomes a fresh result. An empty message returns the input unchanged.
            if (ai == null) ai = new AiResult();
            if (!string.IsNullOrEmpty(browserErrorMessage))
            {
                // Sets the flag that CheckUrlWithAIAsync checks. The score rises to at least 90
                // and the label becomes PHISHING even if it was Error.
                ai.BrowserError = true;
                // Escalate risk
                ai.RiskScore = Math.Max(ai.RiskScore, 90);
                ai.RiskLabel = "PHISHING";
                ai.Details = ai.Details + " | Browser error: " + browserErrorMessage;
            }
            return ai;
        }

        public static void ClearCache()
        {
            // Afterwards each URL is checked in full again, including a new VirusTotal query.
            _cache.Clear();
        }
    }
}
