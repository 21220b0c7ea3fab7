namespace Valberix.Setup.RootJobs;

using System.Text.Json.Serialization;
using Valberix.Setup.Install;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    GenerationMode = JsonSourceGenerationMode.Metadata
)]
[JsonSerializable(typeof(ProofAsked))]
[JsonSerializable(typeof(ProofRegistered))]
internal sealed partial class ProofJson : JsonSerializerContext;

/// What to do about a fleet member's owner keys.
public static class OwnerKeyPlan
{
   /// What one pass over one record should do about it.
   public enum Step
   {
      /// Nothing to do on this pass.
      Nothing,

      /// The keys are held, on a fresh record that does not say so yet.
      Remember,

      /// Ask it to register.
      Register
   }

   public static Step StepOf(
      bool held,
      bool refused,
      bool takesKeys,
      bool fresh,
      bool remembered,
      JobTries? tries,
      double? registered,
      double now,
      bool known = true
   )
   {
      // Held and not refused wins over an unreadable record and over retry timing; a fresh record
      // is told once, then later passes do nothing.
      if (held && !refused)
         return fresh && !remembered ? Step.Remember : Step.Nothing;

      //A record that could not be read is not a concluded answer.
      //Refused at this target, or a freshly reachable new member
      if (!known || (!refused && !(fresh && takesKeys)))
         return Step.Nothing;

      // No tries means no earlier attempt, so there is no wait.
      if (tries is not null && !tries.IsDue(now))
         return Step.Nothing;

      // Registers again only once 600 since the last registration have passed, e.g. registered at
      // 1000 waits at 1500 and registers at 1600; with no registration on record it registers at
      // once.
      return registered is { } then && now - then < 600 ? Step.Nothing : Step.Register;
   }

   /// Whether the keys are simply not coming.
   public static bool Cannot(Reach reach, int failures) =>
      reach is Reach.None || failures >= 2;

   /// What the fleet can be reached at once gone from the record: the kept
   /// target when there is one, otherwise unknown for a record that could
   /// not be read, and nothing at all else.
   public static Reach Without(FleetRecord record, InstallTarget? kept) =>
      kept is not null ? new Reach.Target(kept) :
      record is FleetRecord.Unknown ? new Reach.Unknown() :
      new Reach.None();

   /// What the fleet can be reached at.
   public abstract record Reach
   {
      /// <summary>
      /// The private constructor keeps Target, None and Unknown the only kinds of Reach.
      /// </summary>
      private Reach() { }

      /// An install target to reach.
      public sealed record Target(InstallTarget Install) : Reach;

      /// Nothing to reach.
      public sealed record None : Reach;

      /// Not known, since the record could not be read.
      public sealed record Unknown : Reach;
   }
}
