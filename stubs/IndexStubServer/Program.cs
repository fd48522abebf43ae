// Starts the stub server that stands in for the Index content API and the hosted sign-in service.
Index.Windows.Stubs.StubServer.Build(args).Run();
