/*
 * Base reply from the API, defaulting to failure (Result 1) with the default error message.
 */
namespace Resto.Front.Plugins.Brilenor.WebApiClient.Dto
{
    public class ApiResponse
    {
        public int Result { get; set; } = 1;

        public string ErrorMessage { get; set; } = "Ошибка запроса к серверу(обратитесь в службу поддержки)";
    }
}
