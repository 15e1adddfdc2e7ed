helm upgrade --install {{ model.file_name }} ./{{ model.file_name }} -n {{ model.service_namespace }} --kube-context $Context
