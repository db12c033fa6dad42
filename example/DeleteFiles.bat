#!/bin/sh
echo "DeleteFiles.bat ran"
