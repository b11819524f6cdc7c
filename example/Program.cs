/*
 * Builds and runs the example web app, with the library registered before Build and its pipeline
 * applied before Run.
 */
using Melnoren;

var builder = WebApplication.CreateBuilder(args);
builder.ConfigureMelnoren();

var app = builder.Build();
app.UseMelnoren();
app.Run();
