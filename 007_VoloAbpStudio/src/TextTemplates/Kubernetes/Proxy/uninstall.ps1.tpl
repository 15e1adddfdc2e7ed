helm uninstall abp-studio-proxy -n {{ model.service_namespace }} --kube-context $Context
