// STAND-IN, not the product's server: a small local replacement for the servers Obderel talks to,
// bound to 127.0.0.1 and holding its state in memory. It serves the update API the updater calls
// (from a folder of <version>.zip releases), the Obderel API the app's client calls with its
// provider sign-in and checkout as plain stand-ins (checkout never takes a payment), the telemetry
// endpoints, and Partner Center's token and acquisitions for the store analytics.
//
//   dotnet run --project stubs/ObderelServer -- --urls http://127.0.0.1:5080 --releases <folder>

Obderel.Stubs.StubServer.Create(args).Run();
