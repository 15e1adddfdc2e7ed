apiVersion: v2
name: {{ model.file_name }}
version: 1.0.0
appVersion: "0.51.3"
