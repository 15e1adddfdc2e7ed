// Hands the arguments (the package's .abppkg path and role, then each covered package's path and
// role) to the analysis program of the licensed integration package. Hosting: {{ model.hosting_type }}.
return await Volo.Abp.Studio.Integration.Analyzing.AnalyzerProgram.RunAsync(args, "{{ model.hosting_type }}");
