namespace PelmeTix.Licensing
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelmeTix.Licensing.LicenseToken))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelmeTix.Licensing.LicenseRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelmeTix.Licensing.LicenseClient.Body))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelmeTix.Licensing.UpdateOffer))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelmeTix.Licensing.UpdateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelmeTix.Licensing.TrialPingRequest))]
    internal sealed partial class LicensingJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
