"""Sample desktop form for sollenor: labelled fields and a Submit button."""
import argparse
import tkinter as tk

FIELDS = ("Name", "Email")


def main():
    argparse.ArgumentParser(description="sollenor sample desktop form").parse_args()

    root = tk.Tk()
    root.title("sollenor sample desktop form")
    entries = {}
    for row, label in enumerate(FIELDS):
        tk.Label(root, text=label).grid(row=row, column=0, padx=8, pady=4, sticky="w")
        entry = tk.Entry(root, width=32)
        entry.grid(row=row, column=1, padx=8, pady=4)
        entries[label] = entry

    def submit():
        for label in FIELDS:
            print("{0}: {1}".format(label, entries[label].get()), flush=True)

    tk.Button(root, text="Submit", command=submit).grid(row=len(FIELDS), column=1, padx=8, pady=8, sticky="e")
    root.mainloop()


if __name__ == "__main__":
    main()
