namespace Resto.Front.Plugins.Brilenor.WebApiClient.Dto
{
    /// <summary>How a purchase was paid, as the service counts it.</summary>
    public enum ApiPaymentType
    {
        Cash = 0,
        Card = 1,
        Other = 2
    }

    /// <summary>The guest's order in the app: none, or a current one paid or not yet paid.</summary>
    public enum ApiOrderType
    {
        None = 0,
        CurrentPaid = 1,
        CurrentNotPaid = 2
    }

    /// <summary>A plain guest, or staff with a discount and a limit.</summary>
    public enum ApiClientType
    {
        Guest = 0,
        Staff = 1
    }
}
