namespace Framework.Manager
{
    /// <summary>Short receipt links: the shortener service of the configuration parameter UrlShortenerServiceUrl answers
    /// the short path of a long URL; without the service there is no short URL.</summary>
    public static class UrlShortenerManager
    {
        public static string GetShortUrl(string longUrl)
        {
            string url = SysConfigurationManager.GetConfParameterValue("UrlShortenerServiceUrl");
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }
            using (var client = new System.Net.WebClient())
            {
                return client.UploadString(url, longUrl);
            }
        }
    }
}
