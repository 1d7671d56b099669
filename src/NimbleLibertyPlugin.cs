/*
 * Gathers the current prescription, patient, prescriber, drug, workflow and store details from the
 * plugin host and serializes them to JSON. It posts that JSON to a redirect API and opens the
 * returned URL in the default browser. Work drives the flow: GetRedirectUrl builds the body
 * through GetContextAsJson, which calls GetStoreData, then reads the "url" field of the response.
 * While the request runs, a process-wide certificate validation callback is swapped in and
 * restored afterwards; for the API host it requires a match against the public keys in
 * PinnedRootCAs. OpenInBrowser accepts a URL only if it is absolute, uses HTTPS and is on an
 * allowed domain or subdomain. Any failure is logged and the fallback dashboard URL is opened
 * instead.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Collections.Generic;
using Liberty.Plugins;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Security;

namespace NimbleLibertyPlugin
{
    /// <summary>
    /// Host plugin whose entry point is Work; it reads PluginContext and Logger, which it uses but
    /// does not declare.
    /// </summary>
    public class NimbleLibertyPlugin : Plugin
    {
        /// <summary>
        /// Opened by Work when the lookup or opening its result fails. Its host is a subdomain of
        /// an AllowedDomains entry, so it passes the same checks in OpenInBrowser; a host outside
        /// that list would make the fallback call itself throw.
        /// </summary>
        private static readonly string FallbackUrl = "https://admin.pharmacy-portal.example/admin/pharmacyDashboard";
        /// <summary>
        /// Read once, when the type is initialized, so setting NIMBLE_API_URL after the class is
        /// first used has no effect. Its host also decides which TLS connections get the pinned-key
        /// check in GetRedirectUrl.
        /// </summary>
        private static readonly string ApiUrl = Environment.GetEnvironmentVariable("NIMBLE_API_URL") ?? "https://libertyrx-prod.redirect-service.example/redirect";

        /// <summary>
        /// Only the public keys of these certificates are used, compared byte for byte, so their
        /// validity periods and other fields play no part in the pin check. They are decoded during
        /// static initialization, and a malformed entry would surface as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        private static readonly X509Certificate2[] PinnedRootCAs = new[]
        {
            new X509Certificate2(Convert.FromBase64String("MIIB6zCCAZKgAwIBAgITB8DNiWzLnBYEbBghpkxseyndPzAKBggqhkjOPQQDAjBEMQswCQYDVQQGEwJERTEPMA0GA1UEChMGQW1hem9uMSQwIgYDVQQDExtBbWF6b24gRUNEU0EgMjU2IFJvb3QgRVUgTTEwHhcNMjQxMTE0MTI0NTUxWhcNNDIxMTE0MTI0NTUxWjBEMQswCQYDVQQGEwJERTEPMA0GA1UEChMGQW1hem9uMSQwIgYDVQQDExtBbWF6b24gRUNEU0EgMjU2IFJvb3QgRVUgTTEwWTATBgcqhkjOPQIBBggqhkjOPQMBBwNCAARmbxff3h/YNyAeVXPAGoZhLNYsm62QAp8CTvIe4oVUWR8Yp6QvaKMG7epWJ6x3NeQeqnYYfv6xiDy9nBfRkfWXo2MwYTAPBgNVHRMBAf8EBTADAQH/MA4GA1UdDwEB/wQEAwIBhjAdBgNVHQ4EFgQUcdF/ctm4GS3wEaXNtYZPbh/d5aIwHwYDVR0jBBgwFoAUcdF/ctm4GS3wEaXNtYZPbh/d5aIwCgYIKoZIzj0EAwIDRwAwRAIgJTtJA4US1mx9ZUncHr8Nh6LWLI55Z8hHlbGBErijvmMCIBHZnyKPmCfaHzy751ykNFdig3REnz9NPIRxUcunDvcv")),
            new X509Certificate2(Convert.FromBase64String("MIICKTCCAa+gAwIBAgITB8DNiWzOI+zVc71kmJZiqyXf6TAKBggqhkjOPQQDAzBEMQswCQYDVQQGEwJERTEPMA0GA1UEChMGQW1hem9uMSQwIgYDVQQDExtBbWF6b24gRUNEU0EgMzg0IFJvb3QgRVUgTTEwHhcNMjQxMTE0MTI0NjEyWhcNNDIxMTE0MTI0NjEyWjBEMQswCQYDVQQGEwJERTEPMA0GA1UEChMGQW1hem9uMSQwIgYDVQQDExtBbWF6b24gRUNEU0EgMzg0IFJvb3QgRVUgTTEwdjAQBgcqhkjOPQIBBgUrgQQAIgNiAASQN/AUc5jQgHZKAxfez9Gx2hsvYvFhDd7u7t0IWbIvDEyHEJrKsiYZTmSNuA4r/fBjvZ4ur2kB0e2VRaF8QJEj4AZAI9gk3r1Zt2LXL12uiguufVxejU6hLaZnFoH8YNGjYzBhMA8GA1UdEwEB/wQFMAMBAf8wDgYDVR0PAQH/BAQDAgGGMB0GA1UdDgQWBBSxu0cgOZp9gBcdpgVcGGcMG1SiqDAfBgNVHSMEGDAWgBSxu0cgOZp9gBcdpgVcGGcMG1SiqDAKBggqhkjOPQQDAwNoADBlAjEAhEoG01WC6wCPwXwhi/Uy0qks4y7hKKYiU7Azwj/RrqnpmA1J0jCx9j7HE/+FMUTQAjARcz2J+U5MGG+3ZXls3TEucsY+PmWvTfUa/E3SrdOED/vFzSW4BfWyXiffQfXMhFQ=")),
            new X509Certificate2(Convert.FromBase64String("MIIDdjCCAl6gAwIBAgITB8DNiWzD6dTSpWDMBwt9vSz3ITANBgkqhkiG9w0BAQsFADBDMQswCQYDVQQGEwJERTEPMA0GA1UEChMGQW1hem9uMSMwIQYDVQQDExpBbWF6b24gUlNBIDIwNDggUm9vdCBFVSBNMTAeFw0yNDExMTQxMjQ1MTVaFw00MjExMTQxMjQ1MTVaMEMxCzAJBgNVBAYTAkRFMQ8wDQYDVQQKEwZBbWF6b24xIzAhBgNVBAMTGkFtYXpvbiBSU0EgMjA0OCBSb290IEVVIE0xMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAyqWevL+t2Qt//qcP1eZf784Xi97YiH21/QMAtqPztRY7zKwHVQ2dbrB2lZauFYySi8Y3+oPL0NPwZvpLug8XnN07vgzjKK0QJzi6+YpW9wqFsQmk4MulInM76r7XORlpKkxfC8RKsY59ElXeTYMT47dC+N/LDEFrtjtZS+yGAPxESz8eKjEMSirscUbqzAtjUb4jiotN/PwuSYtIBwPBudZDHJSOwGcMlCOoYNM21vYMDfpo30SqDVwOIABwcMijRHEgIBuYDPdieQxpotPmfgvuFETqQEcnAkS6qgOREz799A1EvvNmOU5Y4JB6mJ2UghyYI4w+Zm6bG/Xa4GT1gwIDAQABo2MwYTAPBgNVHRMBAf8EBTADAQH/MA4GA1UdDwEB/wQEAwIBhjAdBgNVHQ4EFgQUKDEErEh8SehQI0Q9f8zVNQJzCokwHwYDVR0jBBgwFoAUKDEErEh8SehQI0Q9f8zVNQJzCokwDQYJKoZIhvcNAQELBQADggEBAG8BhxronlKn6HTfpmb8MGm/cok1JWM6MltubAHzVeWsV4VrMdEmRZN5qCPUrErCSepz0kRw17YSIUsG0Cizba2ZAkfmOpunxWorS32BvyZUC3umaNRjbLSGwxXHk34z0jbgKQv0iZVJdefzp0TxdDmMrS1a/9fYqMc+JdJLr/aTt1eXLsh3SkTtbQFylroXmRDniKgqxkC9+oRlKVP8VZf6HWYkcqVWlVN37e4bbT7KiBpERYjZiWOz6cWi9dFydUekImDvH8Jlr4E+pCnVkKz3P6NVooo6py1Bo+jpU/wF4zR0pacxhVYv9OdhWV2qo4lww/p8FFtgSIzYVnP8O/U=")),
            new X509Certificate2(Convert.FromBase64String("MIIDQTCCAimgAwIBAgITBmyfz5m/jAo54vB4ikPmljZbyjANBgkqhkiG9w0BAQsFADA5MQswCQYDVQQGEwJVUzEPMA0GA1UEChMGQW1hem9uMRkwFwYDVQQDExBBbWF6b24gUm9vdCBDQSAxMB4XDTE1MDUyNjAwMDAwMFoXDTM4MDExNzAwMDAwMFowOTELMAkGA1UEBhMCVVMxDzANBgNVBAoTBkFtYXpvbjEZMBcGA1UEAxMQQW1hem9uIFJvb3QgQ0EgMTCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBALJ4gHHKeNXjca9HgFB0fW7Y14h29Jlo91ghYPl0hAEvrAIthtOgQ3pOsqTQNroBvo3bSMgHFzZM9O6II8c+6zf1tRn4SWiw3te5djgdYZ6k/oI2peVKVuRF4fn9tBb6dNqcmzU5L/qwIFAGbHrQgLKm+a/sRxmPUDgH3KKHOVj4utWp+UhnMJbulHheb4mjUcAwhmahRWa6VOujw5H5SNz/0egwLX0tdHA114gk957EWW67c4cX8jJGKLhD+rcdqsq08p8kDi1L93FcXmn/6pUCyziKrlA4b9v7LWIbxcceVOF34GfID5yHI9Y/QCB/IIDEgEw+OyQmjgSubJrIqg0CAwEAAaNCMEAwDwYDVR0TAQH/BAUwAwEB/zAOBgNVHQ8BAf8EBAMCAYYwHQYDVR0OBBYEFIQYzIU07LwMlJQuCFmcx7IQTgoIMA0GCSqGSIb3DQEBCwUAA4IBAQCY8jdaQZChGsV2USggNiMOruYou6r4lK5IpDB/G/wkjUu0yKGX9rbxenDIU5PMCCjjmCXPI6T53iHTfIUJrU6adTrCC2qJeHZERxhlbI1Bjjt/msv0tadQ1wUsN+gDS63pYaACbvXy8MWy7Vu33PqUXHeeE6V/Uq2V8viTO96LXFvKWlJbYK8U90vvo/ufQJVtMVT8QtPHRh8jrdkPSHCa2XV4cdFyQzR1bldZwgJcJmApzyMZFo6IQ6XU5MsI+yMRQ+hDKXJioaldXgjUkK642M4UwtBV8ob2xJNDd2ZhwLnoQdeXeGADbkpyrqXRfboQnoZsG4q5WTP468SQvvG5")),
            new X509Certificate2(Convert.FromBase64String("MIIFQTCCAymgAwIBAgITBmyf0pY1hp8KD+WGePhbJruKNzANBgkqhkiG9w0BAQwFADA5MQswCQYDVQQGEwJVUzEPMA0GA1UEChMGQW1hem9uMRkwFwYDVQQDExBBbWF6b24gUm9vdCBDQSAyMB4XDTE1MDUyNjAwMDAwMFoXDTQwMDUyNjAwMDAwMFowOTELMAkGA1UEBhMCVVMxDzANBgNVBAoTBkFtYXpvbjEZMBcGA1UEAxMQQW1hem9uIFJvb3QgQ0EgMjCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBAK2Wny2cSkxKgXlRmeyKy2tgURO8TW0G/LAIjd0ZEGrHJgw12MBvIITplLGbhQPDW9tK6Mj4kHbZW0/jTOgGNk3Mmqw9DJArktQGGWCsN0R5hYGCrVo34A3MnaZMUnbqQ523BNFQ9lXg1dKmSYXpN+nKfq5clU1Imj+uIFptiJXZNLhSGkOQsL9sBbm2eLfq0OQ6PBJTYv9K8nu+NQWpEjTj82R0Yiw9AElaKP4yRLuH3WUnAnE72kr3H9rN9yFVkE8P7K6C4Z9r2UXTu/Bfh+08LDmG2j/e7HJV63mjrdvdfLC6HM783k81ds8P+HgfajZRRidhW+mez/CiVX18JYpvL7TFz4QuK/0NURBs+18bvBt+xa47mAExkv8LV/SasrlX6avvDXbR8O70zoan4G7ptGmh32n2M8ZpLpcTnqWHsFcQgTfJU7O7f/aS0ZzQGPSSbtqDT6ZjmUyl+17vIWR6IF9sZIUVyzfpYgwLKhbcAS4y2j5L9Z469hdAlO+ekQiG+r5jqFoz7Mt0Q5X5bGlSNscpb/xVA1wf+5+9R+vnSUeVC06JIglJ4PVhHvG/LopyboBZ/1c6+XUyo05f7O0oYtlNc/LMgRdg7c3r3NunysV+Ar3yVAhU/bQtCSwXVEqY0VThUWcI0u1ufm8/0i2BWSlmy5A5lREedCf+3euvAgMBAAGjQjBAMA8GA1UdEwEB/wQFMAMBAf8wDgYDVR0PAQH/BAQDAgGGMB0GA1UdDgQWBBSwDPBMMPQFWAJI/TPlUq9LhONmUjANBgkqhkiG9w0BAQwFAAOCAgEAqqiAjw54o+Ci1M3m9Zh6O+oAA7CXDpO8Wqj2LIxyh6mx/H9z/WNxeKWHWc8w4Q0QshNabYL1auaAn6AFC2jkR2vHat+2/XcycuUY+gn0oJMsXdKMdYV2ZZAMA3m3MSNjrXiDCYZohMr/+c8mmpJ5581LxedhpxfL86kSk5Nrp+gvU5LEYFiwzAJRGFuFjWJZY7attN6a+yb3ACfAXVU3dJnJUH/jWS5E4ywl7uxMMne0nxrpS10gxdr9HIcWxkPo1LsmmkVwXqkLN1PiRnsn/eBG8om3zEK2yygmbtmlyTrIQRNg91CMFa6ybRoVGld45pIq2WWQgj9sAq+uEjonljYE1x2igGOpm/HlurR8FLBOybEfdF849lHqm/osohHUqS0nGkWxr7JOcQ3AWEbWaQbLU8uz/mtBzUF+fUwPfHJ5elnNXkoOrJupmHN5fLT0zLm4BwyydFy4x2+IoZCn9Kr5v2c69BoVYh63n749sSmvZ6ES8lgQGVMDMBu4Gon2nL2XA46jCfMdiyHxtN/kHNGfZQIG6lzWE7OE76KlXIx3KadowGuuQNKotOrN8I1LOJwZmhsoVLiJkO/KdYE+HvJkJMcYr07/R54H9jVlpNMKVv/1F2Rs76giJUmTtt8AF9pYfl3uxRuw0dFfIRDH+fO6AgonB8Xx1sfT4PsJYGw=")),
            new X509Certificate2(Convert.FromBase64String("MIIBtjCCAVugAwIBAgITBmyf1XSXNmY/Owua2eiedgPySjAKBggqhkjOPQQDAjA5MQswCQYDVQQGEwJVUzEPMA0GA1UEChMGQW1hem9uMRkwFwYDVQQDExBBbWF6b24gUm9vdCBDQSAzMB4XDTE1MDUyNjAwMDAwMFoXDTQwMDUyNjAwMDAwMFowOTELMAkGA1UEBhMCVVMxDzANBgNVBAoTBkFtYXpvbjEZMBcGA1UEAxMQQW1hem9uIFJvb3QgQ0EgMzBZMBMGByqGSM49AgEGCCqGSM49AwEHA0IABCmXp8ZBf8ANm+gBG1bG8lKlui2yEujSLtf6ycXYqm0fc4E7O5hrOXwzpcVOho6AF2hiRVd9RFgdszflZwjrZt6jQjBAMA8GA1UdEwEB/wQFMAMBAf8wDgYDVR0PAQH/BAQDAgGGMB0GA1UdDgQWBBSrttvXBp43rDCGB5Fwx5zEGbF4wDAKBggqhkjOPQQDAgNJADBGAiEA4IWSoxe3jfkrBqWTrBqYaGFy+uGh0PsceGCmQ5nFuMQCIQCcAu/xlJyzlvnrxir4tiz+OpAUFteMYyRIHN8wfdVoOw==")),
            new X509Certificate2(Convert.FromBase64String("MIIB8jCCAXigAwIBAgITBmyf18G7EEwpQ+Vxe3ssyBrBDjAKBggqhkjOPQQDAzA5MQswCQYDVQQGEwJVUzEPMA0GA1UEChMGQW1hem9uMRkwFwYDVQQDExBBbWF6b24gUm9vdCBDQSA0MB4XDTE1MDUyNjAwMDAwMFoXDTQwMDUyNjAwMDAwMFowOTELMAkGA1UEBhMCVVMxDzANBgNVBAoTBkFtYXpvbjEZMBcGA1UEAxMQQW1hem9uIFJvb3QgQ0EgNDB2MBAGByqGSM49AgEGBSuBBAAiA2IABNKrijdPo1MN/sGKe0uoe0ZLY7Bi9i0b2whxIdIA6GO9mif78DluXeo9pcmBqqNbIJhFXRbb/egQbeOc4OO9X4Ri83BkM6DLJC9wuoihKqB1+IGuYgbEgds5bimwHvouXKNCMEAwDwYDVR0TAQH/BAUwAwEB/zAOBgNVHQ8BAf8EBAMCAYYwHQYDVR0OBBYEFNPsxzplbszh2naaVvuc84ZtV+WBMAoGCCqGSM49BAMDA2gAMGUCMDqLIfG9fhGt0O9Yli/W651+kI0rz2ZVwyzjKKlwCkcO8DdZEv8tmZQoTipPNU0zWgIxAOp1AE47xDqUEpHJWEadIRNyp4iciuRMStuW1KyLa2tJElMzrdfkviT8tQp21KW8EA==")),
            new X509Certificate2(Convert.FromBase64String("MIID7zCCAtegAwIBAgIBADANBgkqhkiG9w0BAQsFADCBmDELMAkGA1UEBhMCVVMxEDAOBgNVBAgTB0FyaXpvbmExEzARBgNVBAcTClNjb3R0c2RhbGUxJTAjBgNVBAoTHFN0YXJmaWVsZCBUZWNobm9sb2dpZXMsIEluYy4xOzA5BgNVBAMTMlN0YXJmaWVsZCBTZXJ2aWNlcyBSb290IENlcnRpZmljYXRlIEF1dGhvcml0eSAtIEcyMB4XDTA5MDkwMTAwMDAwMFoXDTM3MTIzMTIzNTk1OVowgZgxCzAJBgNVBAYTAlVTMRAwDgYDVQQIEwdBcml6b25hMRMwEQYDVQQHEwpTY290dHNkYWxlMSUwIwYDVQQKExxTdGFyZmllbGQgVGVjaG5vbG9naWVzLCBJbmMuMTswOQYDVQQDEzJTdGFyZmllbGQgU2VydmljZXMgUm9vdCBDZXJ0aWZpY2F0ZSBBdXRob3JpdHkgLSBHMjCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEBANUMOsQq+U7i9b4Zl1+OiFOxHz/Lz58gE20pOsgPfTz3a3Y4Y9k2YKibXlwAgLIvWX/2h/klQ4bnaRtSmpDhcePYLQ1Ob/bISdm28xpWriu2dBTrz/sm4xq6HZYuajtYlIlHVv8loJNwU4PahHQUw2eeBGg6345AWh1KTs9DkTvnVtYAcMtS7nt9rjrnvDH5RfbCYM8TWQIrgMw0R9+53pBlbQLPLJGmpufehRhJfGZOozptqbXuNC66DQO4M99H67FrjSXZm86B0UVGMpZwh94CDklDhbZsc7tk6mFBrMnUVN+HL8cisibMn1lUaJ/8viovxFUcdUBgF4UCVTmLfwUCAwEAAaNCMEAwDwYDVR0TAQH/BAUwAwEB/zAOBgNVHQ8BAf8EBAMCAQYwHQYDVR0OBBYEFJxfAN+qAdcwKziIorhtSpzyEZGDMA0GCSqGSIb3DQEBCwUAA4IBAQBLNqaEd2ndOxmfZyMIbw5hyf2E3F/YNoHN2BtBLZ9g3ccaaNnRbobhiCPPE95Dz+I0swSdHynVv/heyNXBve6SbzJ08pGCL72CQnqtKrcgfU28elUSwhXqvfdqlS5sdJ/PHLTyxQGjhdByPq1zqwubdQxtRbeOlKyWN7Wg0I8VRw7j6IPdj/3vQQF3zCepYoUz8jcI73HPdwbeyBkdiEDPfUYd/x7H4c7/I9vG+o1VTqkC50cRRj70/b17KSa7qWFiNyi2LSr2EIZkyXCn0q23KXB56jzaYyWf/Wi3MOxw+3WKt21gZ7IeyLnp2KhvAotnDU0mV3HaIPzBSlCNsSi6"))
        };

        /// <summary>
        /// One client is shared by every call; requests go through SendAsync and block on Result.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();
        /// <summary>
        /// Null members are written as explicit nulls, so a context without a patient still sends
        /// "Patient": null instead of dropping the key.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Include
        };

        /// <summary>
        /// Case-insensitive set of bare domain names; IsAllowedHost also accepts any subdomain of
        /// them.
        /// </summary>
        private static readonly HashSet<string> AllowedDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "pharmacy-portal.example",
            "pharmacy-portal-us.example",
            "pharmacy-portal-dev.example",
            "pharmacy-portal-io.example",
            "redirect-service.example"
        };

        /// <summary>
        /// Returns 0 whatever the current context holds.
        /// </summary>
        public override int GetBadgeCount()
        {
            return 0;
        }

        /// <summary>
        /// Returns an anonymous projection of the current store's record. It returns null both when
        /// the repository finds nothing and when reading throws, so the Store key in the request
        /// body is null in either case.
        /// </summary>
        private object GetStoreData()
        {
            try
            {
                // A new repository is created on each call; nothing is cached between runs.
                RxqStoreRepository repo = new RxqStoreRepository();
                // The store number from the host context is the only lookup key.
                Store store = repo.Read(PluginContext.StoreNumber);

                if (store == null)
                    return null;

                // Only these eleven fields are copied, so nothing else from the store record
                // reaches the JSON body.
                return new
                {
                    Id = store.Id,
                    PharmacyName = store.PharmacyName,
                    NPI = store.NPI,
                    DEANumber = store.DEANumber,
                    Address = store.Address,
                    City = store.City,
                    State = store.State,
                    Zip = store.Zip,
                    Phone = store.Phone,
                    Fax = store.Fax,
                    Email = store.Email
                };
            }
            catch (Exception ex)
            {
                // The error is logged rather than rethrown, so a failed store lookup still lets
                // the redirect request go out with Store set to null.
                Logger.Log("Error reading Store from RxqStoreRepository", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds the request body. Each entity section is either null, when the context lacks that
        /// entity, or an anonymous object with a chosen subset of its fields. The body is rebuilt
        /// from the live context on each call.
        /// </summary>
        public string GetContextAsJson()
        {
            // The five bare PluginContext members take their property names as JSON keys, e.g.
            // "Ribbon" and "Trigger"; Store comes from GetStoreData.
            return JsonConvert.SerializeObject(new
            {
                Script = PluginContext.Script == null ? null : (object)new
                {
                    // Fill and dispensing values are copied as they are; Sigs is serialized in
                    // whatever shape Json.NET gives its type.
                    ScriptNumber = PluginContext.Script.ScriptNumber,
                    RefillNumber = PluginContext.Script.RefillNumber,
                    PatientId = PluginContext.Script.PatientId,
                    PrescriberId = PluginContext.Script.PrescriberId,
                    PrescribedDrugId = PluginContext.Script.PrescribedDrugId,
                    WrittenDate = PluginContext.Script.WrittenDate,
                    RefillsAuthorized = PluginContext.Script.RefillsAuthorized,
                    FullDispenseQuantity = PluginContext.Script.FullDispenseQuantity,
                    AuthorizedQuantity = PluginContext.Script.AuthorizedQuantity,
                    DispenseDate = PluginContext.Script.DispenseDate,
                    DispensedDrugId = PluginContext.Script.DispensedDrugId,
                    DispenseQuantity = PluginContext.Script.DispenseQuantity,
                    DaysSupply = PluginContext.Script.DaysSupply,
                    Sigs = PluginContext.Script.Sigs,
                    PatientPay = PluginContext.Script.PatientPay,
                    ExpirationDate = PluginContext.Script.ExpirationDate,
                    LotNumber = PluginContext.Script.LotNumber,
                    ICD10Code = PluginContext.Script.ICD10Code
                },
                Patient = PluginContext.Patient == null ? null : (object)new
                {
                    // Identity, address, contact details and the CanText, CanEmail and
                    // CanVoiceMail values are all sent for the current patient.
                    Id = PluginContext.Patient.Id,
                    FirstName = PluginContext.Patient.FirstName,
                    MiddleInitial = PluginContext.Patient.MiddleInitial,
                    LastName = PluginContext.Patient.LastName,
                    Address1 = PluginContext.Patient.Address1,
                    Address2 = PluginContext.Patient.Address2,
                    City = PluginContext.Patient.City,
                    State = PluginContext.Patient.State,
                    Zip = PluginContext.Patient.Zip,
                    Phone1 = PluginContext.Patient.Phone1,
                    Phone2 = PluginContext.Patient.Phone2,
                    DOB = PluginContext.Patient.DOB,
                    Gender = PluginContext.Patient.Gender,
                    Language = PluginContext.Patient.Language,
                    Comment = PluginContext.Patient.Comment,
                    Email = PluginContext.Patient.Email,
                    CanText = PluginContext.Patient.CanText,
                    CanEmail = PluginContext.Patient.CanEmail,
                    CanVoiceMail = PluginContext.Patient.CanVoiceMail,
                    ExternalId = PluginContext.Patient.ExternalId
                },
                Prescriber = PluginContext.Prescriber == null ? null : (object)new
                {
                    // Prescriber identity, registration numbers and contact details.
                    Id = PluginContext.Prescriber.Id,
                    FirstName = PluginContext.Prescriber.FirstName,
                    LastName = PluginContext.Prescriber.LastName,
                    NPI = PluginContext.Prescriber.NPI,
                    DEANumber = PluginContext.Prescriber.DEANumber,
                    Address1 = PluginContext.Prescriber.Address1,
                    Address2 = PluginContext.Prescriber.Address2,
                    City = PluginContext.Prescriber.City,
                    State = PluginContext.Prescriber.State,
                    Zip = PluginContext.Prescriber.Zip,
                    Phone = PluginContext.Prescriber.Phone,
                    Fax = PluginContext.Prescriber.Fax
                },
                Drug = PluginContext.Drug == null ? null : (object)new
                {
                    // TherapyClassIds is serialized as whatever collection type the host provides.
                    Id = PluginContext.Drug.Id,
                    Name = PluginContext.Drug.Name,
                    NDC = PluginContext.Drug.NDC,
                    GPI = PluginContext.Drug.GPI,
                    TherapyClassIds = PluginContext.Drug.TherapyClassIds,
                    Schedule = PluginContext.Drug.Schedule,
                    Manufacturer = PluginContext.Drug.Manufacturer,
                    IsCompound = PluginContext.Drug.IsCompound,
                    Imprint = PluginContext.Drug.Imprint
                },
                PluginContext.Ribbon,
                PluginContext.Trigger,
                PluginContext.ScriptMode,
                PluginContext.WorkflowMode,
                PluginContext.WorkflowQueue,
                Store = GetStoreData()
            }, JsonSettings);
        }

        /// <summary>
        /// Posts the context JSON to ApiUrl and returns the "url" value from the JSON response,
        /// blocking the calling thread until done. A failed send, a non-success status, an
        /// unparsable body or a missing key all throw out of this method, and Work turns them into
        /// the fallback. While the callback is installed it applies process-wide, so TLS
        /// connections opened by other threads in that window go through it too.
        /// </summary>
        private string GetRedirectUrl()
        {
            // Save original callback so we can restore it after the request
            RemoteCertificateValidationCallback originalCallback =
                ServicePointManager.ServerCertificateValidationCallback;

            // The finally block restores the saved callback even when sending, the status check or
            // parsing throws.
            try
            {
                // For hosts other than ApiUrl's, this lambda returns the same result as default
                // validation; only ApiUrl's host gets the extra pin check.
                ServicePointManager.ServerCertificateValidationCallback =
                    (sender, cert, chain, sslPolicyErrors) =>
                    {
                        // Pin validation is scoped to the API host only
                        HttpWebRequest webRequest = sender as HttpWebRequest;
                        // Pinning applies only when the sender is an HttpWebRequest whose host
                        // equals ApiUrl's host with ordinal ==; any other sender falls through to
                        // the default check at the end.
                        if (webRequest != null && webRequest.RequestUri.Host == new Uri(ApiUrl).Host)
                        {
                            // The platform's own chain and name validation must pass first
                            if (sslPolicyErrors != SslPolicyErrors.None)
                                return false;

                            // Fast path: exact leaf cert match against pinned keys
                            List<byte[]> pinnedKeys = PinnedRootCAs.Select(ca => ca.GetPublicKey()).ToList();
                            // GetPublicKey returns the raw key bytes, so a reissued certificate
                            // carrying the same key still matches, and matching any one pinned key
                            // is enough.
                            if (pinnedKeys.Any(key => cert.GetPublicKey().SequenceEqual(key)))
                                return true;

                            // Chain walk without revocation checks: the chain must build to a
                            // trusted root and contain a certificate that matches a pinned key.
                            using (var customChain = new X509Chain())
                            {
                                customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                                // NoFlag ignores no chain errors, so an expired certificate or an
                                // untrusted root makes Build return false.
                                customChain.ChainPolicy.VerificationFlags =
                                    X509VerificationFlags.NoFlag;

                                // Build finds the root in the machine's trust store, not in
                                // PinnedRootCAs; the pinned set is only consulted in the check
                                // that follows.
                                if (!customChain.Build(new X509Certificate2(cert)))
                                    return false;

                                // Any element may match, whether leaf, intermediate or root. For a
                                // chain of leaf, intermediate and root, the callback returns true
                                // if any of the three keys equals one of the eight pinned keys.
                                return customChain.ChainElements
                                    .Cast<X509ChainElement>()
                                    .Any(el => pinnedKeys.Any(key =>
                                        el.Certificate.GetPublicKey().SequenceEqual(key)));
                            }
                        }

                        // Default validation for all other hosts
                        return sslPolicyErrors == SslPolicyErrors.None;
                    };

                // The body is sent as UTF-8 with an application/json content type.
                var content = new StringContent(GetContextAsJson(), Encoding.UTF8, "application/json");
                var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl);
                request.Content = content;

                // Result blocks, and a failed send surfaces as an AggregateException, which Work's
                // catch of Exception still handles.
                var response = HttpClient.SendAsync(request).Result;
                // A non-2xx status throws HttpRequestException, which leads to the fallback in
                // Work.
                response.EnsureSuccessStatusCode();

                // The body must be a JSON object; an array or non-JSON text throws here.
                var json = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                // If the response has no "url" key, the indexer yields null and ToString throws a
                // NullReferenceException, which again leads to the fallback. The returned string
                // is not validated here; OpenInBrowser does that.
                return json["url"].ToString();
            }
            finally
            {
                // Always restore the original callback to avoid affecting other
                // TLS connections made by the platform's shell or plugin host
                ServicePointManager.ServerCertificateValidationCallback = originalCallback;
            }
        }

        /// <summary>
        /// Checks for an exact match first, then for a match as a dot-separated suffix of any
        /// allowed name.
        /// </summary>
        private static bool IsAllowedHost(string host)
        {
            if (AllowedDomains.Contains(host))
                return true;

            // Also allow subdomains of allowed domains
            // e.g. "tenant.pharmacy-portal-us.example" is allowed because "pharmacy-portal-us.example" is in the list
            foreach (string allowed in AllowedDomains)
            {
                // The leading dot means "xpharmacy-portal.example" is rejected, because it ends
                // with "pharmacy-portal.example" but not with ".pharmacy-portal.example".
                if (host.EndsWith("." + allowed, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // Empty or unrelated hosts end up here, since they match no entry exactly or as a
            // suffix.
            return false;
        }

        /// <summary>
        /// Validates the URL in three steps and only then hands it to the shell. Each failed check
        /// throws an ArgumentException, and nothing is launched.
        /// </summary>
        private void OpenInBrowser(string url)
        {
            Uri uri;
            // Relative paths and malformed strings fail to parse and are rejected.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                throw new ArgumentException($"URL is not a valid absolute URI: {url}");

            if (uri.Scheme != Uri.UriSchemeHttps)
                throw new ArgumentException($"URL must use HTTPS, got scheme '{uri.Scheme}': {url}");

            // The host is checked after parsing, so a URL carrying user info or a port is judged
            // by its host alone.
            if (!IsAllowedHost(uri.Host))
                throw new ArgumentException($"URL host '{uri.Host}' is not in the allowed domain list: {url}");

            // With UseShellExecute the operating system opens the URL with its default handler.
            // AbsoluteUri passes the normalized form of the validated URI rather than the raw
            // input string.
            Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
        }

        /// <summary>
        /// Entry point: fetch the redirect URL, then open it. An exception from either step
        /// switches to the fallback URL.
        /// </summary>
        public override void Work()
        {
            // The fallback call sits inside the catch block with no handler of its own, so if it
            // throws, the exception reaches the caller of Work.
            try
            {
                var url = GetRedirectUrl();
                OpenInBrowser(url);
            }
            catch (Exception ex)
            {
                // The error goes to both the plugin logger and standard output before the fallback
                // is opened.
                Logger.Log("Error in Work()", ex);
                Console.WriteLine(ex);
                // Fallback: open the dashboard directly
                OpenInBrowser(FallbackUrl);
            }
        }
    }
}
