namespace FendeVio;

/// <summary>
/// What the embedded pages are seen doing. Back-to-front probes have a page's
/// text to read; front-to-back only have the structure, so every field has a
/// structural reading. <c>PlayerContent</c> is that structural reading.
/// </summary>
public sealed record SignInEvidence(
    bool LoginPage = false,
    bool SignInPrompt = false,
    bool Account = false,
    bool PlayerContent = false,
    bool SessionExpired = false,
    bool WelcomePage = false);

/// <summary>
/// Turns what the embedded pages are seen doing into a held state.
///
/// The read is not instantaneous. Dispatching navigates the page again, and only
/// then does the new Login page load; a reading taken a beat before that finishes
/// still sees the player as signed in. What has to be held is the question, not
/// whatever single answer is in hand when it is asked — see <see cref="Observe"/>.
/// </summary>
public sealed class SignInGate
{
    private const string Unknown = "unknown";
    private const string Checking = "checking";
    private const string SignedOut = "signed-out";
    private const string SignedIn = "signed-in";

    private int prompts;
    private int clear;

    /// <summary>Whether there is anything to ask about: the question is up.</summary>
    public bool ShowSignIn => State is Checking or SignedOut;

    /// <summary>
    /// The user has answered, whatever the next reading turns out to be. A
    /// sign-in can be redirected twice — Welcome before Login — so that both are
    /// dispatches still in flight rather than readings that cast doubt.
    /// </summary>
    public void ReturnToPlayer()
    {
        // Zeroing both counters keeps readings from before the answer from counting toward a run.
        State = Unknown; prompts = 0; clear = 0;
    }

    /// <summary>
    /// Folds one reading into the state.
    ///
    /// <para>A Login page, or the player reporting its session over, is certain.
    /// So is an account seen without a sign-in prompt. Welcome is not read.</para>
    ///
    /// <para>A sign-in prompt, or bare player content, has to be seen twice in a row:
    /// on front-to-back that is an in-flight dispatch or a content root about to give
    /// way to the Login page, and on back-to-front it is a navigation half loaded.</para>
    /// </summary>
    public void Observe(SignInEvidence e)
    {
        // Setting prompts to 2 keeps a prompt reading right after this one at signed-out instead
        // of dropping back to checking.
        if (e.LoginPage || e.SessionExpired) { prompts = 2; clear = 0; State = SignedOut; return; }
        if (e.SignInPrompt && !e.Account)
        {
            clear = 0;
            prompts++;
            State = prompts >= 2 ? SignedOut : Checking;
            return;
        }
        prompts = 0;
        // Setting clear to 2 lets the very next bare content reading stay signed-in at once.
        if (e.Account && !e.SignInPrompt) { clear = 2; State = SignedIn; return; }
        // A first bare content reading leaves the state as it was, even signed-out. Only the
        // second in a row sets signed-in.
        if (!e.SignInPrompt && e.PlayerContent) { if (++clear >= 2) State = SignedIn; return; }
        // A prompt seen alongside an account, or a reading with nothing, breaks the content run
        // and leaves the state unchanged.
        clear = 0;
    }

    public string State { get; private set; } = Unknown;
}
