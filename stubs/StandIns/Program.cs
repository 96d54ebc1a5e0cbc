// Stand-in, not the real services: one small server that answers in place of the OpenAI, Gemini
// and Claude HTTP APIs (AI field suggestion and placeholder detection) and the Zalo sign-in server
// (token exchange and profile), which cannot be reached here. The endpoints are in StandInEndpoints.cs.
// Start: dotnet run --project stubs/StandIns -- --urls http://127.0.0.1:5090
var app = WebApplication.CreateBuilder(args).Build();
MeldaRo.StandIns.StandInEndpoints.Map(app);
app.Run();
