namespace BrireLor.Models
{
    public class ProfileResponse
    {
        public long id { get; set; }

        public string name { get; set; }

        public string role { get; set; }
        
        public string mode { get; set; }

        public string accessToken { get; set; }

        public string refreshToken { get; set; }

        /// <summary>
        /// Carries its own offset, so comparison with DateTimeOffset.UtcNow holds whatever offset
        /// was received.
        /// </summary>
        public DateTimeOffset accessTokenExpiresAtUtc { get; set; }

        /// <summary>
        /// The tab rights of the session; AppAccess follows them.
        /// </summary>
        public List<TabAccessAssignmentModel> tabAccess { get; set; } = [];
    }
}
