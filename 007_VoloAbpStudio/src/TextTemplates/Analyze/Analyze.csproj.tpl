<Project Sdk="Microsoft.NET.Sdk{{ if model.hosting_type == "launch" }}.Web{{ end }}">

  <!-- The analyser of one package ({{ model.package_type }}): the licensed analysis program starts its module. -->
  <PropertyGroup>
    <OutputType>Exe</OutputType>
    <TargetFramework>net9.0</TargetFramework>
    <AbpLicenseCode>{{ model.license_code }}</AbpLicenseCode>
  </PropertyGroup>

  <ItemGroup>
    <ProjectReference Include="{{ model.package_path }}" />
    <AssemblyMetadata Include="AbpModuleType" Value="{{ model.package_name_space }}.{{ model.abp_module_class_name }}" />
  </ItemGroup>

  <ItemGroup>
{{~ if model.abp_version ~}}
    <PackageReference Include="Volo.Abp.Studio.Integration" Version="{{ model.studio_version_without_release }}" />
    <PackageReference Include="Volo.Abp.Autofac" Version="{{ model.abp_version }}" />
{{~ else ~}}
    <ProjectReference Include="{{ model.studio_integration_path }}/Volo.Abp.Studio.Integration.csproj" />
{{~ end ~}}
  </ItemGroup>

</Project>
