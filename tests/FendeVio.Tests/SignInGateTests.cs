namespace FendeVio.Tests;

public class SignInGateTests
{
    [Fact]
    public void LoginPageAsksAtOnceAndReturningClearsIt()
    {
        var gate = new SignInGate();
        // A login page is decisive on one observation. ReturnToPlayer hides the prompt without
        // changing the state.
        gate.Observe(new SignInEvidence(LoginPage: true));
        Assert.True(gate.ShowSignIn);
        Assert.Equal("signed-out", gate.State);
        gate.ReturnToPlayer();
        Assert.False(gate.ShowSignIn);
        gate.Observe(new SignInEvidence(Account: true));
        Assert.Equal("signed-in", gate.State);
    }

    [Fact]
    public void PromptsAndBarePlayerContentMustBeSeenTwiceInARow()
    {
        var gate = new SignInGate();
        // A single prompt only moves the state to "checking". A second one in a row is needed.
        gate.Observe(new SignInEvidence(SignInPrompt: true));
        Assert.Equal("checking", gate.State);
        gate.Observe(new SignInEvidence(SignInPrompt: true));
        Assert.Equal("signed-out", gate.State);

        gate.Observe(new SignInEvidence(PlayerContent: true));
        Assert.Equal("signed-out", gate.State);
        // An empty observation breaks the run, so two consecutive PlayerContent sightings are
        // needed after it.
        gate.Observe(new SignInEvidence());
        gate.Observe(new SignInEvidence(PlayerContent: true));
        Assert.Equal("signed-out", gate.State);
        gate.Observe(new SignInEvidence(PlayerContent: true));
        Assert.Equal("signed-in", gate.State);
    }

    [Fact]
    public void AnAccountBesideAPromptIsNotProofAndAnExpiredSessionIs()
    {
        var gate = new SignInGate();
        // Conflicting evidence gives "unknown". An expired session outweighs a visible account.
        gate.Observe(new SignInEvidence(SignInPrompt: true, Account: true));
        Assert.Equal("unknown", gate.State);
        gate.Observe(new SignInEvidence(Account: true, SessionExpired: true));
        Assert.True(gate.ShowSignIn);
    }
}
