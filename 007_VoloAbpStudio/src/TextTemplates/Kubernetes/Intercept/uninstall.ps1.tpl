helm uninstall {{ model.file_name }} -n {{ model.service_namespace }} --kube-context $Context
