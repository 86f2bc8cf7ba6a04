/*
 * Pins the rules of the facility policy and the dedicated MLLP listener policy through their
 * messages. Validate returns null for an acceptable setup and otherwise the text of the first
 * broken rule. AuthorizedHospitalIds builds the hospital set that the interface and listener
 * checks then take as input. Hospital IDs are compared after trimming and without case.
 */
namespace ElriTec.Shared.Tests;

public class FacilityAndListenerPolicyTests
{
    /// <summary>
    /// Facilities are enabled unless Enabled: false is passed, so these two are the baseline that
    /// passes multi-facility validation.
    /// </summary>
    private static readonly GatewayFacility[] TwoHospitals = [new("H1", "Main"), new("H2", "North")];

    [Fact]
    public void SingleFacilityAuthorizesOnlyThePrimaryHospital()
    {
        // A null model passes with one facility, and "h1 " matches the primary "H1" after trimming
        // and case folding.
        Assert.Null(GatewayFacilityPolicy.Validate(null, "H1", [new("h1 ", "Main")]));
        // In single-facility mode, listing a second hospital is an error even if the primary is
        // among them.
        Assert.Equal("Single Facility mode can authorize only the primary hospital/facility.",
            GatewayFacilityPolicy.Validate("SingleFacility", "H1", TwoHospitals));
        // Only the trimmed primary is returned, whatever facilities are listed.
        Assert.Equal(["H1"], GatewayFacilityPolicy.AuthorizedHospitalIds("SingleFacility", " H1 ", TwoHospitals));
    }

    /// <summary>
    /// A model outside SingleFacility and MultiFacility is refused. A blank primary is refused even
    /// in multi-facility mode.
    /// </summary>
    [Theory]
    [InlineData("Regional", "H1", "Gateway deployment model must be SingleFacility or MultiFacility.")]
    [InlineData("MultiFacility", " ", "Primary hospital/facility ID is required.")]
    public void RejectsUnknownModelAndMissingPrimary(string model, string primary, string expected)
    {
        Assert.Equal(expected, GatewayFacilityPolicy.Validate(model, primary, TwoHospitals));
    }

    [Fact]
    public void MultiFacilityNeedsTwoDistinctEnabledFacilitiesIncludingThePrimary()
    {
        Assert.Null(GatewayFacilityPolicy.Validate("MultiFacility", "H1", TwoHospitals));
        // H2 is disabled, so only one facility counts toward the two required.
        Assert.Equal("Multi Facility mode requires at least two enabled hospitals/facilities.",
            GatewayFacilityPolicy.Validate("MultiFacility", "H1", [new("H1", "Main"), new("H2", "North", Enabled: false)]));
        // An enabled facility with a blank ID is rejected before the duplicate and primary checks
        // run.
        Assert.Equal("Every enabled facility requires a hospital/facility ID.",
            GatewayFacilityPolicy.Validate("MultiFacility", "H1", [new("H1", "Main"), new(" ", "Blank")]));
        // Duplicates are found after trimming and case folding, so "h1 " collides with "H1". The
        // message quotes the first spelling.
        Assert.Equal("Hospital/facility ID 'H1' is configured more than once.",
            GatewayFacilityPolicy.Validate("MultiFacility", "H1", [new("H1", "Main"), new("h1 ", "Copy")]));
        // Validation refuses a primary that is missing from the enabled list, unlike
        // AuthorizedHospitalIds below.
        Assert.Equal("Primary hospital/facility 'H9' must be included in the enabled facility list.",
            GatewayFacilityPolicy.Validate("MultiFacility", "H9", TwoHospitals));
    }

    [Fact]
    public void MultiFacilityAuthorizesEnabledFacilitiesAndThePrimary()
    {
        // Authorization adds the primary H0 even though it is not listed, and drops the disabled
        // H3.
        var authorized = GatewayFacilityPolicy.AuthorizedHospitalIds("MultiFacility", "H0", [.. TwoHospitals, new("H3", "Closed", false)]);

        // Order() sorts the set, so the assertion does not depend on its ordering.
        Assert.Equal(["H0", "H1", "H2"], authorized.Order());
        // " h2 " is accepted because the lookup trims and ignores case.
        Assert.Null(GatewayFacilityPolicy.ValidateInterfaceHospital("feed", " h2 ", authorized));
        Assert.Equal("Interface 'feed' references unauthorized hospital/facility 'H3'.", GatewayFacilityPolicy.ValidateInterfaceHospital("feed", "H3", authorized));
        Assert.Equal("Interface 'feed' requires a hospital/facility ID.", GatewayFacilityPolicy.ValidateInterfaceHospital("feed", null, authorized));
    }

    [Fact]
    public void DedicatedListenersNeedOneMessageTypeAndTheirOwnPort()
    {
        // The duplicate " adt " collapses into "ADT", so the first listener still allows exactly
        // one message type.
        DedicatedMllpListener[] listeners = [new("adt", "H1", 10141, ["ADT", " adt "]), new("oru", "H1", 10142, ["ORU"])];

        Assert.Null(DedicatedMllpListenerPolicy.Validate(listeners, "H1"));
        Assert.Equal("MLLP listener 'both' must allow exactly one MSH-9 message type. Create a separate listener and port for every additional message type.",
            DedicatedMllpListenerPolicy.Validate([new("both", "H1", 10141, ["ADT", "ORU"])], "H1"));
        // Reusing a port fails even when the two listeners belong to different hospitals.
        Assert.Equal("MLLP port '10141' is assigned more than once. Every hospital/message-type listener requires its own port.",
            DedicatedMllpListenerPolicy.Validate([listeners[0], new("oru", "H2", 10141, ["ORU"])], null));
        // Each hospital and message type pair may have only one listener. The message quotes the
        // later listener's raw hospital "h1 ".
        Assert.Equal("Hospital 'h1 ' already has an MLLP listener for message type 'ADT'.",
            DedicatedMllpListenerPolicy.Validate([listeners[0], new("adt2", "h1 ", 10143, ["ADT"])], null));
    }

    [Fact]
    public void DedicatedListenersMustBelongToTheGatewaysHospitals()
    {
        DedicatedMllpListener[] foreign = [new("adt", "H2", 10141, ["ADT"])];

        Assert.Equal("MLLP listener 'adt' requires a hospital/facility ID.",
            DedicatedMllpListenerPolicy.Validate([new("adt", " ", 10141, ["ADT"])], "H1"));
        // With no authorized set, a listener must belong to the gateway's own hospital.
        Assert.Equal("MLLP listener 'adt' belongs to hospital 'H2', but this gateway is registered to hospital 'H1'. Use a separate gateway installation for another hospital.",
            DedicatedMllpListenerPolicy.Validate(foreign, "H1"));
        // When a set is passed, membership in it decides: H2 is refused against {H1, H3} and
        // accepted against {H1, H2}.
        Assert.Equal("MLLP listener 'adt' references unauthorized hospital/facility 'H2'.",
            DedicatedMllpListenerPolicy.Validate(foreign, "H1", new HashSet<string> { "H1", "H3" }));
        Assert.Null(DedicatedMllpListenerPolicy.Validate(foreign, "H1", new HashSet<string> { "H1", "H2" }));
    }
}
