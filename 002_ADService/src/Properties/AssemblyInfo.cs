// log4net reads its settings from the log4net section of the exe's config file (App.config)
// and reloads them when that file changes.
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
