// The app under test is one per process (MAUI's Application.Current, MainPage.Current, the
// DependencyService registrations), so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
