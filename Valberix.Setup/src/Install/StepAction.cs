namespace Valberix.Setup.Install;

/// <summary>
/// The "Act" part of an <see cref="Ordeal"/> step.
/// In format <c>Action [Details]</c>, these are the Actions.
/// A program (step) is a list of actions, run in order.
/// </summary>
public abstract record StepAction
{
    /// <summary>
    /// Only types nested inside StepAction can reach this private constructor, so no type declared
    /// outside this record can derive from it. That makes the step kinds listed here a closed set.
    /// Code that switches over StepAction can therefore handle each nested record by name, and only
    /// changes to this file can add a new kind.
    /// </summary>
    private StepAction()
    {
    }

    /// <summary>
    /// Run a program and read its output lines in real time.
    /// </summary>
    /// <param name="Program">The path to the program to run.</param>
    public sealed record Run(string Program) : StepAction();
    
    /// <summary>
    /// Wait until the program has printed <see cref="WaitDataDivider"/> to the console,
    /// then print <see cref="Line"/> to that same console.
    /// </summary>
    /// <param name="Line">The line to print to the running program.</param>
    public sealed record Join(string Line) : StepAction()
    {
        /// <summary>
        /// The generated ToString of a record would print the Line value. This override always
        /// prints a fixed placeholder instead, so the text sent to the program never shows up
        /// wherever a Join step is turned into a string. Equality and hashing are unchanged and
        /// still compare Line. The generated PrintMembers also still includes Line, so code that
        /// calls it directly, rather than ToString, would still print the value.
        /// </summary>
        public override string ToString() => "Join { Line = (not shown) }";
    }

    /// <summary>
    /// Wait for the process to print "ready?" to it's StdOut stream, then print
    /// the authentication token (see <see cref="IdeOwner.InstallId"/>) to it's StdIn.
    /// </summary>
    /// <param name="Program">The path to the program to send to the authentication token to.</param>
    public sealed record SendAuthKey(string Program) : StepAction();

    /// <summary>
    /// Free the console streams (StdIn, StdOut and StdErr) to the child process.
    /// </summary>
    /// <param name="Program">The path to the running program to allow access to.</param>
    public sealed record Detach(string Program) : StepAction();
    
    /// <summary>
    /// If the program persists, check at a regular interval for how long you
    /// specify until the program no longer exists. Example step for a updater:
    /// <c>WaitFor app.exe [0.1, 20]</c>
    /// This step checks if <c>app.exe</c> is running every 0.1 seconds, for 20 seconds.
    /// If after 20 seconds if it is still running, the step will throw an error.
    /// </summary>
    /// <param name="Program">The path to the program to check for.</param>
    /// <param name="Every">How long to wait between checks, in seconds.</param>
    /// <param name="Within">How many seconds should lapse before if the program still exists, stop checking and throw an error.</param>
    /// <param name="Mark">Something that the print will be filtered until it contains, or null if there is no marker</param>
    public sealed record WaitFor(string Program, string Mark, double Every, double Within) : StepAction();

    /// <summary>
    /// Wait for a specific Claims (specified outside of this step) to become available.
    /// If the claim isn't available in <see cref="Within"/> seconds, throw a
    /// <see cref="RuntimeException"/> saying that it wasn't approved.
    /// </summary>
    /// <param name="Within">How long to wait before giving up or throwing an error.</param>
    /// <param name="Every">How long to wait between checks for a claim to be available.</param>
    /// <param name="Program">The path to the running program to check if it supports claims.</param>
    public sealed record WaitForClaim(string Program, double Every, double Within) : StepAction();

    /// <summary>
    /// Requires post-steps to define a step after this one to send the login token to the
    /// newly launched process to verify.
    /// </summary>
    /// <param name="Start">Start the program.</param>
    /// <param name="Watch">Wait until the program has outputted a specific marker to the Console, then send a login token.</param>
    /// <param name="Every">How long to wait between checks, in seconds.</param>
    /// <param name="Within">Stop checking for a claim after this long, if no claim has been received (in seconds). If this lapses, then moves on to next step.</param>
    public sealed record SignIn(string Start, string Watch, double Every, double Within) : StepAction();

    /// <summary>
    /// Show a dialog to the user asking if they want to approve of the claim.
    /// Use <see cref="DialogArgs.Accepted"/> to get the value of the dialog.
    /// Used with <see cref="Check"/> to throw an error if the user doesn't approve a program.
    /// </summary>
    public sealed record Claim() : StepAction();

    /// <summary>
    /// Run the claim/login process of the specified program AFTER post-steps have
    /// been run. If you do not include this type, claims will only run BEFORE post-steps.
    /// </summary>
    /// <param name="Program">The program to run the claim test against</param>
    public sealed record Verify(string Program) : StepAction();

    /// <summary>
    /// Check the state of the previous step that verified or claimed something.
    /// If the step wasn't successful, <see cref="RuntimeException"/> will be thrown.
    /// If there has not been a previous claim verification step, nothing will happen.<br/>
    /// <br/>
    /// An example use case is using a program who's only means of authentication is
    /// through the website. This program will launch, you will be forced to go to the website
    /// to login, the program will update a file, and the login steps can use that file to be authenticated.
    /// </summary>
    /// <param name="Every">How long to wait before doing another checkup check.</param>
    /// <param name="Within">Throw a <see cref="RuntimeException"/> if this time lapses while waiting for authentication.</param>
    public sealed record Check(double Every, double Within) : StepAction();
}
