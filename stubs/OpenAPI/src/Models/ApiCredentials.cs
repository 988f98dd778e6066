/*
 * Stand-in for the Open API service library's application credentials model.
 */
namespace OpenAPI.Models
{
    public class ApiCredentials
    {
        public string ClientId { get; set; }

        public string Secret { get; set; }
    }
}
