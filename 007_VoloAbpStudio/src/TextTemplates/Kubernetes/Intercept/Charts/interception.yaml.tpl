apiVersion: apps/v1
kind: Deployment
metadata:
  name: {{ model.interception_service_name }}
  namespace: {{ model.service_namespace }}
spec:
  replicas: 1
  selector:
    matchLabels:
      app: {{ model.interception_service_name }}
  template:
    metadata:
      labels:
        app: {{ model.interception_service_name }}
    spec:
      containers:
        - name: {{ model.interception_service_name }}
          image: {{ "{{" }} .Values.image {{ "}}" }}
          volumeMounts:
            - name: frps-ini
              mountPath: /etc/frp
      volumes:
        - name: frps-ini
          configMap:
            name: {{ model.interception_service_name }}-frps-ini
