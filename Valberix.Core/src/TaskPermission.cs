using System.Text.Json;

namespace Valberix.Core;
