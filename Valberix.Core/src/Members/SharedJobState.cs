/*
 * Lists the four states a shared job can be in.
 */
using System.Text.Json;
using BouncyCastle = Org.BouncyCastle.Crypto.Parameters;

namespace Valberix.Core.Members;

public enum SharedJobState { Working, Done, Failed, Canceled }
