{
  "Analyze": {
    "PackagesPath": "{{ model.packages_path }}"
  }
}
