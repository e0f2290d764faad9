using Selvedex.Core;
using Selvedex.Engine;
using Microsoft.AspNetCore.Http;

namespace Selvedex.Server.Web;

/// <summary>Result of checking a password against the persisted auth config.</summary>
internal enum AuthVerdict { Ok, Wrong, Blocked }
