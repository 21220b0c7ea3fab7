/*
 * Supplies user-facing strings, in English or Spanish, for joining through a shared link and for
 * shared chats and jobs. The private constructor means only two instances exist, and For and
 * Language choose between them from a language code or a culture. Each text member passes both
 * wordings to Say, which returns the one matching the instance's flag. Texts that depend on a
 * reason or an input take it as an argument and pick a branch with a switch or a purpose test.
 */
using System.Globalization;

namespace Valberix.Core.Members;

public sealed class SharedLinkWords
{
    public static readonly SharedLinkWords English = new(false);
    public static readonly SharedLinkWords Spanish = new(true);
    /// <summary>
    /// Set once in the constructor; Say reads it to choose the Spanish side.
    /// </summary>
    readonly bool spanish;

    SharedLinkWords(bool spanish) => this.spanish = spanish;

    /// <summary>
    /// Only the exact string "es" selects Spanish; null, "en", "ES" or "es-MX" all get English.
    /// </summary>
    public static SharedLinkWords For(string? language) =>
        language == "es" ? Spanish : English;

    /// <summary>
    /// Reduces a culture to the "es" or "en" codes that For understands. E.g. es-MX has
    /// TwoLetterISOLanguageName "es" and yields "es", while fr-FR yields "en".
    /// </summary>
    public static string Language(CultureInfo culture) =>
        culture.TwoLetterISOLanguageName == "es" ? "es" : "en";

    string Say(string english, string spanishWords) => spanish ? spanishWords : english;

    public string TypingFault => Say(
        "This code has a typing fault. Check it.",
        "Este código tiene un error de escritura. Revísalo.");

    public string NotNow => Say(
        "This code does not work now. Check it, or ask for a new one.",
        "Este código no funciona ahora. Revísalo o pide uno nuevo.");

    public string Refused(string from) => Say(
        $"{from} did not let this PC in.",
        $"{from} no ha dejado entrar a este PC.");

    public string Again => Say(
        "Ask again. Tell the person who invited you the new number.",
        "Vuelve a pedir unirte. Dile el número nuevo a la persona que te invitó.");

    /// <summary>
    /// A Refused line with a null From shows an empty name. NotNow, and any undefined kind, falls
    /// to the NotNow wording.
    /// </summary>
    public string Line(SharedLinkCodeLine line) => line.Kind switch
    {
        SharedLinkCodeLineKind.Refused => Refused(line.From ?? ""),
        SharedLinkCodeLineKind.Again => Again,
        _ => NotNow,
    };

    public string WaitTitle => Say("Waiting to be let in", "Esperando a que te dejen entrar");
    public string WaitLine => Say(
        "Tell the person who invited you only this number.",
        "Dile solo este número a la persona que te invitó.");

    public string CheckTitle => Say("One more step", "Un paso más");
    /// <summary>
    /// Any purpose other than Device, null included, gets the wording about the inviter; CheckWrong
    /// and CheckEnd branch the same way.
    /// </summary>
    public string CheckLine(SharedLinkPurpose? kind) => kind == SharedLinkPurpose.Device
        ? Say("Type the 4 digits that your other device shows.",
              "Escribe los 4 dígitos que muestra tu otro dispositivo.")
        : Say("Type the 4 digits that the person who invited you says.",
              "Escribe los 4 dígitos que te diga la persona que te invitó.");
    public string CheckWrong(SharedLinkPurpose? kind) => kind == SharedLinkPurpose.Device
        ? Say("These digits do not match. Check them on your other device.",
              "Estos dígitos no coinciden. Compruébalos en tu otro dispositivo.")
        : Say("These digits do not match. Check them with the person who invited you.",
              "Estos dígitos no coinciden. Compruébalos con la persona que te invitó.");
    /// <summary>
    /// The count of 3 is wording only; nothing in this class counts attempts.
    /// </summary>
    public string CheckEnd(SharedLinkPurpose? kind) => kind == SharedLinkPurpose.Device
        ? Say("The digits did not match 3 times, so this PC did not join. Start Add device again on your other device.",
              "Los dígitos no han coincidido 3 veces, así que este PC no se ha unido. Vuelve a pulsar «Añadir dispositivo» en tu otro dispositivo.")
        : Say("The digits did not match 3 times, so this PC did not join. Tell the person who invited you.",
              "Los dígitos no han coincidido 3 veces, así que este PC no se ha unido. Díselo a la persona que te invitó.");

    public string SharedBy(string from) => Say($"Shared by {from}", $"Compartido por {from}");
    public string DoesNotAnswer => Say("Does not answer", "No responde");
    public string CompanyDoesNotAnswer(string company) => Say(
        $"{company} does not answer.", $"{company} no responde.");
    public string NoLongerShared => Say("No longer shared", "Ya no se comparte");
    public string LeftAlone(string company, string from) => Say(
        $"{company} goes from this PC now. Your other devices and chat apps stay in {company}: use Leave on another device, or ask {from}.",
        $"{company} se borra de este PC ahora. Tus otros dispositivos y apps de chat siguen en {company}: usa «Salir» en otro dispositivo o pídeselo a {from}.");

    /// <summary>
    /// Returns null for "newer" and "slow", so those codes produce no message. Any unlisted code
    /// gets the plain "Not sent." text.
    /// </summary>
    public string? NotSent(string code, SharedAgentName agent) => code switch
    {
        "cannot_chat" => Say($"Not sent. {agent.Sentence} cannot chat now.",
                             $"No enviado. {agent.Sentence} no puede responder en el chat ahora."),
        "too_long" => Say("Not sent. The limit is 4,000 characters.",
                          "No enviado. El límite es de 4.000 caracteres."),
        "limit" => Say("Not sent. You reached today's limit.",
                       "No enviado. Has llegado al límite de hoy."),
        "secret" => Say("Not sent. The message held a saved secret.",
                        "No enviado. El mensaje contenía un secreto guardado."),
        "newer" or "slow" => null,
        _ => Say("Not sent.", "No enviado."),
    };

    /// <summary>
    /// Canceled and any value outside the three named states share the default arm.
    /// </summary>
    public string JobState(SharedJobState state) => state switch
    {
        SharedJobState.Working => Say("Working", "Trabajando"),
        SharedJobState.Done => Say("Done", "Hecho"),
        SharedJobState.Failed => Say("Failed", "Error"),
        _ => Say("Canceled", "Cancelada"),
    };

    /// <summary>
    /// An empty title falls back to the word for Task in the chosen language.
    /// </summary>
    public string JobTitle(SharedJob job) => job.Title.Length > 0
        ? job.Title
        : Say("Task", "Tarea");
}
